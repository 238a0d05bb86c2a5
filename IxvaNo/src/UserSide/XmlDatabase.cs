/*
 * Stores an XML document in a file that opens only on the machine that wrote it. A fresh Rijndael
 * key and IV encrypt the body, and both are wrapped with a fixed RSA key in a plain header. The
 * encrypted body begins with a 16-byte MD5 value taken from the system volume serial. Loading
 * accepts the file only when that value matches the current volume hash or the hash of the network
 * hardware addresses. Subclasses supply the file location through GetDbPath.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using IxvaNo.Classes;

namespace IxvaNo.UserSide
{
    abstract class XmlDatabase
    {
        /// <summary>
        /// One RSA key in XML form serves both directions: it wraps the symmetric key and IV in
        /// Save and unwraps them in LoadXmlDatabase, so a file opens only with this same constant.
        /// </summary>
        private const string RsaPrivateKey = @"<RSAKeyValue><Modulus>lK3V+sdoVJwUzejHFlLn7QmcE4VbzLuVXItHlcgypu35f7U2cgtCrZIk5nPFNU60Uyj8W6LhpCNr6cFA2BGMjiew6lCTOJnjWlgHvxxvIM72AVrPJadnRK17fMgRXPlOOdOoHAOwW6vjNPTKbygz1X6rzVuWTR7D0XdeAcuAzok=</Modulus><Exponent>AQAB</Exponent><P>u9E2baN/4jMszUfdEumJ4HdKtyx86RYJeVqNFLbkgKhL81cZpBlpKotIZbIASRSXdwVXVdxznbVxVfSQ0ccUaQ==</P><Q>yqdRLGMVjaLbWItzixOoYycGTRsSzzOJyALTdaOP/Iq41rTK2ChFT5cjS27wjrsok4QafbbH0k6V1HiZN0QlIQ==</Q><DP>rwtVxulTDubTIp+Pk0jFj8aehAmagUJgohGa22t5m88+uhS7eQ2VzmjxmJZFXdcrM2pu8z77Ikkw0AOX1WvNwQ==</DP><DQ>jdVErrg6YYLV2cbf+zqq45pwgo6sP3BmwiGYNgFfyPSeIUcvoNGukOHKxgTDQGIlJ/mRQOMoPzzZCHfPZCrBgQ==</DQ><InverseQ>j/ftrOADFJDboy3w1eHyO91hKHrLvApj99o/18xDP0xTUqDlog1O6s8CIYOBtJ1uoR08+/HmHK91k8fpDJje7g==</InverseQ><D>Ne6dCTweZ1q63TqMRVfLk5uBxz7/3tNIyeooDHgzj4QRljbIyjO1ezrhMctbBQxIs0XRzPfXu++xbHjSqc4r2rN8vaoUd/eAH4ngpRgvAeX/6BJrWoMDlWFvxrTITar/P4z94tK43hCHKzrlF9HXjES1VdiPrHFkVuD0GIAMoQE=</D></RSAKeyValue>";

        protected abstract string GetDbPath();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool GetVolumeInformation(
            string Volume,
            StringBuilder VolumeName,
            uint VolumeNameSize,
            out uint SerialNumber,
            out uint SerialNumberLength,
            out uint flags,
            StringBuilder fs,
            uint fs_size);
        /// <summary>
        /// Takes the drive of the system directory, so "C:\Windows\system32" gives "C:\", and
        /// hashes its 4-byte volume serial with MD5 into 16 bytes. When the call fails, it returns
        /// an empty array.
        /// </summary>
        private byte[] GetVolumeKey()
        {
            uint serial, maxlen, flags;
            var volname = new StringBuilder(256);
            var fs = new StringBuilder(256);
            var driveletter = Environment.SystemDirectory[0].ToString();
            if (!GetVolumeInformation(driveletter + ":\\", volname, (uint)volname.Capacity - 1,
                    out serial, out maxlen, out flags, fs, (uint)fs.Capacity - 1))
            {
                return new byte[0];
            }
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(BitConverter.GetBytes(serial));
            }
        }

        /// <summary>
        /// Concatenates the hardware address bytes of every network interface and sorts the single
        /// bytes before hashing, so the 16-byte result does not depend on the order in which the
        /// interfaces are listed.
        /// </summary>
        private byte[] GetMashineKey()
        {
            using (var stream = new MemoryStream())
            {
                var array = NetworkInterface.GetAllNetworkInterfaces().Select(nic => nic.GetPhysicalAddress().GetAddressBytes());
                foreach (var ar in array)
                {
                    stream.Write(ar, 0, ar.Length);
                }

                using (var md5 = MD5.Create())
                {
                    var buffer = stream.ToArray();
                    Array.Sort(buffer);
                    return md5.ComputeHash(buffer);
                }
            }
        }

        /// <summary>
        /// Reads the header, unwraps the key and IV with RSA using PKCS#1 v1.5 padding (the false
        /// flag), then decrypts the body. It returns the parsed document when the tag matches and
        /// null otherwise. A missing file throws, which is why DeviceListXdb checks for the file
        /// first.
        /// </summary>
        protected XmlDocument LoadXmlDatabase(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open))
            {
                var header = XmlDatabaseHeader.FromStream(stream);
                using (var rsaDecryptor = new RijndaelManaged())
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(RsaPrivateKey);
                        rsaDecryptor.Key = rsa.Decrypt(header.Key, false);
                        rsaDecryptor.IV = rsa.Decrypt(header.IV, false);
                    }

                    using (var csDecryptor = new CryptoStream(stream, rsaDecryptor.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        var volKey = GetVolumeKey();
                        var mashineKey = GetMashineKey();
                        
                        var volKey2 = new byte[16];
                        // The first 16 decrypted bytes are the machine tag that Save writes ahead
                        // of the XML.
                        csDecryptor.Read(volKey2, 0, volKey2.Length);
                        
                        // Either hash is accepted, and the XML is then parsed from the bytes that
                        // follow the tag.
                        if (Utils.UnsafeCompare(volKey, volKey2) || Utils.UnsafeCompare(mashineKey, volKey2))
                        {
                            var doc = new XmlDocument();
                            doc.Load(csDecryptor);
                            return doc;
                        }

                        // On a mismatch, the rest of the body is read through and discarded before
                        // null is returned.
                        using (var sr = new StreamReader(csDecryptor))
                        {
                            sr.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. Each call makes a new random key and IV, so
        /// the same XML gives different bytes on every save. The header is written unencrypted
        /// before the CryptoStream wraps the file, and disposing the CryptoStream writes the final
        /// padded block.
        /// </summary>
        protected void Save(string path, XmlDocument xml)
        {
            using (var stream = new FileStream(GetDbPath(), FileMode.Create))
            {
                using (var rsaEncryptor = new RijndaelManaged())
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(RsaPrivateKey);

                        var header = new XmlDatabaseHeader
                        {
                            Preamble = new byte[] { 0x78, 0x64, 0x62 },
                            Version = 0x1,
                            Key = rsa.Encrypt(rsaEncryptor.Key, false),
                            IV = rsa.Encrypt(rsaEncryptor.IV, false)
                        };
                        var buffer = header.ToByteArray();
                        stream.Write(buffer, 0, buffer.Length);
                    }

                    using (var csEncryptor = new CryptoStream(stream, rsaEncryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var volKey = GetVolumeKey();
                        // With an empty volume key, nothing is written here and the body begins
                        // directly with the XML.
                        csEncryptor.Write(volKey, 0, volKey.Length);
                        var xmlString = xml.InnerXml;
                        var sw = Encoding.UTF8.GetBytes(xmlString);
                        csEncryptor.Write(sw, 0, sw.Length);
                    }
                }
                stream.Close();
            }
        }
    }

    /// <summary>
    /// Fixed-layout header placed in front of the encrypted body. BinaryWriter writes the arrays
    /// with no length prefix, so FromStream relies on set sizes: 3 preamble bytes, a 2-byte
    /// little-endian version, and 128 bytes each for Key and IV, 261 bytes in all.
    /// </summary>
    public class XmlDatabaseHeader
    {
        public byte[] Preamble;
        public UInt16 Version;
        public byte[] Key;
        public byte[] IV;

        public byte[] ToByteArray()
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    bw.Write(Preamble);
                    bw.Write(Version);
                    bw.Write(Key);
                    bw.Write(IV);
                }
                return ms.ToArray();
            }
        }

        public static XmlDatabaseHeader FromStream(Stream stream)
        {
            // The reader is left undisposed because disposing it would close the stream that
            // decryption goes on reading from.
            var br = new BinaryReader(stream);
            return new XmlDatabaseHeader
            {
                Preamble = br.ReadBytes(3),
                Version = br.ReadUInt16(),
                Key = br.ReadBytes(128),
                IV = br.ReadBytes(128)
            };
        }
    }
}
