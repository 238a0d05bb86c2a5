/*
 * Wipes and reprograms the first attached device from the command line. Main checks for the start
 * argument first. InitializeDevice then opens the device and keys its link from the device's own
 * serial bytes, and DeviceClear cleans the device's memory and writes a fixed name, random codes
 * and a random encode name. The device must be opened and keyed before those calls, and Main
 * closes it at the end.
 */
using System;
using iolib;
using iolib.Cryptography;
using IDiacomDevice = iolib.ICyvotroDevice;
using DiacomAes = iolib.Cryptography.CyvotroAes;
using System.Linq;

namespace device_clear
{
    class Program_v2
    {
        
        /// <summary>
        /// CheckStartCode compares each argument with this value by exact, case-sensitive string
        /// equality; without a match Main returns before any device is searched for.
        /// </summary>
        private static string startCode = "WKzAGWSb37";

        static void Main(string[] args)
        {
            if(CheckStartCode(args) == false) {
                return;
            }
            IDiacomDevice device = InitializeDevice();
            if(device == null) {
                return;
            }
            DeviceClear(device);
            device?.Close();
        }

        private static bool CheckStartCode(string[] args){
            foreach (var item in args)
            {
                if(item == startCode){
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Returns inside the first loop pass, so only the first entry from DeviceSearcher.GetList
        /// is ever opened; an empty list yields null and Main stops. The AES key is set after Open
        /// because it needs the serial bytes read from the open device.
        /// </summary>
        private static IDiacomDevice InitializeDevice() {
            foreach (DeviceDescription desc in DeviceSearcher.GetList()) {
                IDiacomDevice device = Device.CreateInstance(desc);
                device.Open();
                Console.WriteLine("Device found: " + device.Description.PortName);
                Console.WriteLine(device.GetType().ToString());
                byte[] serialBytes = device.GetSerialBytes();
                device.SetAesKey(DiacomAes.GetAesKey(), DiacomAes.GetAesDefaultSalt(), serialBytes);
				return device;
            }
            return null;
        }

        private static void DeviceClear(IDiacomDevice device){
            Random ran = new Random(DateTime.Now.Millisecond);
    
            // Protocol versions up to and including 1.2 get 13 codes and newer ones get 26; for
            // example, version 1.2 gives 13 and version 1.3 gives 26.
            int codsCount = 26;
            if(device.GetProtocolVersion() <= new Version(1,2)){
                codsCount = 13;
            }
            string name = "TESTDEVICE";
            string[] codes = new string[codsCount];
            string encodeName = RandomString(12, ran);
            for (int i = 0; i < codes.Length; i++) {
                codes[i] = RandomString(6, ran);
            }


            Console.WriteLine("Clear memory");
            // Cleaning comes first so InitCodes writes onto wiped memory.
            device.MemoryClean();

            Console.WriteLine("Init memory");
            device.InitCodes(name, codes, encodeName);
            
            Console.WriteLine("Done");
        }

        private static void DeviceTest(IDiacomDevice device){
            Console.WriteLine(device.Activate("111111") ? "1" : "0");
            device.Restart();
        }

        private static void DeviceInitCodes(IDiacomDevice device) {
            string SN = "0000000001";
            string[] codes = {
                "UB9140",
                "UO0SDI",
                "6QC9WB",
                "BRRU4S",
                "KV6O7D",
                "21LW9F",       
                "6SE8AR",
                "576289",
                "QKYY3K",
                "9AGRRI",
                "3GRWZL",
                "6KQ6DE",
                "7CQAY6",
                "VRX78W", 
                "PE8AW9",
                "8PB5F4",       
                "AIHV6Y",
                "SUGT10",	
                "49LK59",
                "V5H4HV",       
                "M5XR7Y",
                "DB7VAQ",       
                "YAV9PO",       
                "Q5NHGX",       
                "XYTBKJ",
                "XFBWIA"
            };
            string name = "AAWSQZ3J95V4";

            device.MemoryClean();
            device.InitCodes(SN, codes, name);
            device.Restart();
        }

        /// <summary>
        /// Each character is drawn independently from 36 lowercase letters and digits, so a length
        /// of 6 yields one of 36^6 strings, and a length of 0 returns an empty string.
        /// </summary>
        public static string RandomString(int length, Random random)
        {
            return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz0123456789", length)
              .Select(s => s[random.Next(s.Length)])
              .ToArray());
        }
    }
}
