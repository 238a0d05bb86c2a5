/*
 * Main acts only when one of its arguments equals the start code, so a plain launch changes
 * nothing. It opens the first device the searcher lists and sets its AES key from the library key,
 * the default salt and that device's own serial bytes. It then wipes the device memory and writes
 * a serial number, a code list and a key string before closing the device. The key is set on the
 * opened device before any memory command is sent. When no device is found, nothing is written.
 */
using iolib;
using IDiacomDevice = iolib.ICyvotroDevice;
using DiacomAes = iolib.Cryptography.CyvotroAes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace device_clear
{
    class Program
    {
        static private string startCode = @"WKzAGWSb37";

        static void Main(string[] args)
        {
            // Чтобы непреднамеренно не сбросить память устройств
            if (CheckStartCode(args) == false) return;

            IDiacomDevice device = InitializeDevice();
            // InitializeDevice returns null when the searcher lists no devices, and then nothing
            // is opened or written.
            if (device == null) return;

            DeviceClear(device);

            device?.Close();
        }

        static private bool CheckStartCode(string[] args)
        {
            foreach (string item in args)
            {
                // The match is exact and case-sensitive, and the code may sit in any argument
                // position; with no arguments the loop is skipped and false is returned.
                if (item == startCode) return true;
            }
            return false;
        }

        static private IDiacomDevice InitializeDevice()
        {
            IList<DeviceDescription> searchResults = DeviceSearcher.GetList().ToList();

            // The return inside the loop ends it on the first entry, so only the first listed
            // device is ever opened and any others are left untouched.
            foreach (DeviceDescription item in searchResults)
            {
                IDiacomDevice device = Device.CreateInstance(item);
                device.Open();
                Console.WriteLine("Device found: " + device.Description.PortName);
                Console.WriteLine(device.GetType().ToString());
                byte[] serial = device.GetSerialBytes();
                // The serial read on the line before is passed as the third argument, so the
                // serial must be read after Open and before this call.
                device.SetAesKey(DiacomAes.GetAesKey(), DiacomAes.GetAesDefaultSalt(), serial);
                return device;
            }
            return null;
        }

        static private void DeviceClear(IDiacomDevice device)
        {
            Random rd = new Random(DateTime.Now.Millisecond);
            Int32 codesCount = 26;

            Version version = device.GetProtocolVersion();
            Console.WriteLine(String.Format("Device protocol: {0}", version));
            if (version <= new Version(1, 2)) codesCount = 13;

            String sn = "TESTDEVICE";
            String[] codes = new String[codesCount];
            String keys = RandomString(10, rd);

            for (int i = 0; i < codes.Length; i++)
                codes[i] = RandomString(6, rd);

            sn = "CSGGE23WM0";
            codes = new String[] { "6h3eu4","9o14d1","vp2cn7","a50950","xu0q1a","l161mm","d9z5gu","2lbb8k","7x6875","euq8to","n2i32l","74jf8e","226t51","5fd197","4vz362","4ys2u9","0p8qxm","ip3226","0ar944","2rz897","g7l748","4ro9v5","9zs6k8","y4e4p7","g4pq02","zv2h63" };
            keys = "222s0l61t9ji";

            Console.WriteLine("Clear memory");
            // Сброс памяти
            device.MemoryClean();
            // Waits two seconds after the clean command before the codes are written.
            Thread.Sleep(2000);
            Console.WriteLine("Init memory");
            // Инициализация ключей
            device.InitCodes(sn, codes , keys);
            Console.WriteLine("Done");
        }

        static private void DeviceTest(IDiacomDevice device)
        {
            Console.WriteLine(device.Activate("111111") ? "1" : "0");
            device.Restart();
        }

        static private void DeviceInitCodes(IDiacomDevice device)
        {
            String sn = "0000000001";
            String[] codes = new String[] { "UB9140", "UO0SDI", "6QC9WB", "BRRU4S", "KV6O7D", "21LW9F", "6SE8AR", "576289", "QKYY3K", "9AGRRI", "3GRWZL", "6KQ6DE", "7CQAY6", "VRX78W", "PE8AW9", "8PB5F4", "AIHV6Y", "SUGT10", "49LK59", "V5H4HV", "M5XR7Y", "DB7VAQ", "YAV9PO", "Q5NHGX", "XYTBKJ", "XFBWIA" };
            String keys = "AAWSQZ3J95V4";

            device.MemoryClean();
            device.InitCodes(sn, codes, keys);
            device.Restart();
        }

        /// <summary>
        /// Each character is drawn with random.Next over the 36-character alphabet; for example, a
        /// length of 6 yields six independent picks such as letters or digits.
        /// </summary>
        public static string RandomString(int length, Random random)
        {
            return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz0123456789", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
