/*
 * Starts programs for the client on request (App.StartElevated). It listens on the loopback
 * address, port 7200. Per connection it reads an Int32 length and that many UTF-8 bytes of a
 * folder, then an Int32 length and the UTF-8 bytes of a file name followed by its arguments. It
 * starts that program in that folder and answers 0, or 1 followed by an Int32 length and the
 * UTF-8 error text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace FenvaVan {
    public class FenvaVan : ServiceBase {
        public const int Port = 7200;

        TcpListener listener;
        Thread acceptThread;

        public FenvaVan() {
            ServiceName = "FenvaVan";
        }

        protected override void OnStart(string[] args) {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            acceptThread = new Thread(AcceptLoop) { IsBackground = true };
            acceptThread.Start();
        }

        protected override void OnStop() {
            listener.Stop();
        }

        void AcceptLoop() {
            try {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            } catch (SocketException) {
                // The listener was stopped.
            } catch (ObjectDisposedException) {
            }
        }

        static void Serve(TcpClient client) {
            using (client) {
                NetworkStream stream = client.GetStream();
                try {
                    string folder = ReadString(stream);
                    string command = ReadString(stream).Trim();
                    int space = command.IndexOf(' ');
                    Process.Start(new ProcessStartInfo {
                        FileName = Path.Combine(folder, space < 0 ? command : command.Substring(0, space)),
                        Arguments = space < 0 ? string.Empty : command.Substring(space + 1),
                        WorkingDirectory = folder,
                        UseShellExecute = false
                    }).Dispose();
                    stream.WriteByte(0);
                } catch (Exception ex) {
                    byte[] error = Encoding.UTF8.GetBytes(ex.Message);
                    stream.WriteByte(1);
                    stream.Write(BitConverter.GetBytes(error.Length), 0, 4);
                    stream.Write(error, 0, error.Length);
                }
            }
        }

        static string ReadString(Stream stream) {
            byte[] length = ReadBytes(stream, 4);
            return Encoding.UTF8.GetString(ReadBytes(stream, BitConverter.ToInt32(length, 0)));
        }

        static byte[] ReadBytes(Stream stream, int count) {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count;) {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0) throw new EndOfStreamException();
                done += n;
            }
            return buffer;
        }
    }
}
