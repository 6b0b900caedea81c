using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// The tests share the application data folder, the print history and the printer.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaVia.Tests
{
    // ------------------------------------------------------------------
    // Pomocnicze: własny folder danych, porty, zapytania HTTP i drukarka zastępcza
    // ------------------------------------------------------------------
    public static class Support
    {
        public const string Printer = "etykiety";
        public static readonly string PrinterFolder =
            Environment.GetEnvironmentVariable("BRIDAVIA_PRINTER_DIR") ?? "/tmp/bridavia-drukarka";

        /// <summary>
        /// Points the application data folder (XDG_CONFIG_HOME under Mono) at a new empty folder
        /// and returns a Config loaded from it.
        /// </summary>
        public static Config FreshConfig()
        {
            string home = Path.Combine(Path.GetTempPath(), "bridavia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Config config = Config.Load();
            PrintHistory.Apply(config);
            return config;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Sends one request to localhost and returns the status code; the body comes out.
        /// </summary>
        public static int Request(int port, string method, string path, string headers, string body, out string reply)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                byte[] head = Encoding.UTF8.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: localhost\r\n" + headers +
                    "Content-Length: " + bytes.Length + "\r\n\r\n");
                NetworkStream stream = client.GetStream();
                stream.Write(head, 0, head.Length);
                stream.Write(bytes, 0, bytes.Length);
                string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                reply = text.Substring(text.IndexOf("\r\n\r\n") + 4);
                return int.Parse(text.Split(' ')[1]);
            }
        }

        /// <summary>
        /// Answers one HTTP request on a free local port with the given body; returns the address.
        /// </summary>
        public static string ServeOnce(string body)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ThreadPool.QueueUserWorkItem(delegate {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream);
                    while (reader.ReadLine().Length > 0) { }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(bytes, 0, bytes.Length);
                }
                listener.Stop();
            });
            return "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/latest.json";
        }

        public static string[] Jobs() { return Directory.GetFiles(PrinterFolder); }

        /// <summary>
        /// Waits for the stand-in printer to keep the given number of new jobs and returns them.
        /// </summary>
        public static string[] NewJobs(string[] before, int count)
        {
            for (int i = 0; i < 150; i++)
            {
                string[] jobs = Jobs().Except(before).ToArray();
                if (jobs.Length >= count) { Thread.Sleep(300); return Jobs().Except(before).ToArray(); }
                Thread.Sleep(200);
            }
            return Jobs().Except(before).ToArray();
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
