/*
 * Sends one XML request to the SALTO server over a new TCP connection per call and reads back one
 * answer, both framed as "STP/00/<length>/<body>". ServerHost and ServerPort are loaded from the
 * server settings on first read and kept until UpdateConfig runs again. When no settings node
 * exists, configured stays false, so every later read looks the settings up again. Any failure is
 * logged and returned as null, so callers only ever see answer bytes or null.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using VideoOS.Platform;

namespace PelviTia.Admin
{
    /// <summary>
    /// Talks to the SALTO server: requests and answers are framed as STP/00/&lt;byte length&gt;/&lt;xml&gt;.
    /// </summary>
    public static class SaltoUtility
    {
        private static volatile bool configured;
        private static string serverHost;
        private static int serverPort;

        public static string ServerHost
        {
            get
            {
                EnsureConfig();
                return serverHost;
            }
        }

        public static int ServerPort
        {
            get
            {
                EnsureConfig();
                return serverPort;
            }
        }

        private static void EnsureConfig()
        {
            if (!configured)
            {
                UpdateConfig(Utility.ServerSettings());
            }
        }

        /// <summary>
        /// Takes ServerHost and ServerPort from the server settings options.
        /// </summary>
        public static void UpdateConfig(XmlNode settings)
        {
            serverHost = settings?.SelectSingleNode("ServerHost")?.InnerText;
            // A missing or non-numeric ServerPort leaves serverPort at 0, because TryParse writes
            // 0 when it fails.
            int.TryParse(settings?.SelectSingleNode("ServerPort")?.InnerText, out serverPort);
            // Only a settings node that was found marks the configuration as loaded; with null,
            // host and port stay null and 0 until a later lookup succeeds.
            configured = settings != null;
        }

        /// <returns>The XML of the answer, or null when the request fails</returns>
        public static byte[] SendSaltoRequest(string host, int port, byte[] request)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 30000;
                    client.Connect(host, port);
                    NetworkStream stream = client.GetStream();
                    // The length counts the bytes of the request, not characters: a 120-byte UTF-8
                    // body gets the header "STP/00/120/".
                    byte[] header = Encoding.ASCII.GetBytes("STP/00/" + request.Length + "/");
                    stream.Write(header, 0, header.Length);
                    stream.Write(request, 0, request.Length);
                    stream.Flush();

                    // Answer header: STP/00/<length>/
                    StringBuilder answerHeader = new StringBuilder();
                    int slashes = 0;
                    // Reads one byte at a time up to the third slash, so no byte of the body is
                    // consumed with the header; for example, "STP/00/57/" stops the loop right
                    // after "57/".
                    while (slashes < 3)
                    {
                        int b = stream.ReadByte();
                        if (b < 0)
                        {
                            throw new EndOfStreamException("Connection closed in the answer header");
                        }
                        if (b == '/')
                        {
                            slashes++;
                        }
                        answerHeader.Append((char)b);
                    }
                    // Splitting "STP/00/57/" gives "STP", "00", "57" and an empty last field, so
                    // fields[2] is the body length; a non-numeric length makes int.Parse throw,
                    // and the catch turns that into null.
                    string[] fields = answerHeader.ToString().Split('/');
                    if (fields[0] != "STP")
                    {
                        throw new InvalidDataException("Not an STP answer: " + answerHeader);
                    }
                    byte[] answer = new byte[int.Parse(fields[2])];
                    int read = 0;
                    // Read may return fewer bytes than requested, so this loops until the declared
                    // length is filled; a return of 0 means the server closed the connection
                    // before sending the whole body.
                    while (read < answer.Length)
                    {
                        int n = stream.Read(answer, read, answer.Length - read);
                        if (n <= 0)
                        {
                            throw new EndOfStreamException("Connection closed in the answer");
                        }
                        read += n;
                    }
                    return answer;
                }
            }
            catch (Exception e)
            {
                // Connect errors, 30-second timeouts, header errors and a short body all end here,
                // so the caller gets null without the reason.
                EnvironmentManager.Instance.Log(true, "SALTO request", "Request to " + host + ":" + port + " failed: " + e.Message);
                return null;
            }
        }
    }
}
