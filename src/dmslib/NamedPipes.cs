using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace dmslib
{
    /// <summary>
    /// Text messages over named pipes between the control module and the DMS: one connection carries one UTF-8 message.
    /// </summary>
    public class NamedPipes
    {
        public delegate void Message(string message);

        /// <summary>Errors of listening and sending, as text.</summary>
        public event Message logMessage;
        /// <summary>A message received by Listen.</summary>
        public event Message PipeMessage;

        /// <summary>Starts one background server thread per allowed instance; each raises PipeMessage per message.</summary>
        public void Listen(string pipeName, int maxNumberOfServerInstances)
        {
            for (int i = 0; i < maxNumberOfServerInstances; i++)
            {
                Thread thread = new Thread(() => ServerLoop(pipeName, maxNumberOfServerInstances));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void ServerLoop(string pipeName, int maxNumberOfServerInstances)
        {
            while (true)
            {
                try
                {
                    // One instance serves connection after connection (Disconnect, not a new instance): under Mono
                    // a new instance drops the clients that connected while the old one was being closed.
                    using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.In, maxNumberOfServerInstances))
                    {
                        while (true)
                        {
                            server.WaitForConnection();
                            string message;
                            using (StreamReader reader = new StreamReader(server, Encoding.UTF8, true, 1024, true))
                            {
                                message = reader.ReadToEnd();
                            }
                            server.Disconnect();
                            Raise(pipeName, message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Named pipe '" + pipeName + "' listen error: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        private void Raise(string pipeName, string message)
        {
            try
            {
                PipeMessage?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log("Named pipe '" + pipeName + "' message error: " + ex.Message);
            }
        }

        /// <summary>Sends one message; a failure (timeout, nobody listening) goes to logMessage, nothing is thrown.</summary>
        public void Send(string message, string pipeName, int timeoutMs)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(timeoutMs);
                    byte[] bytes = Encoding.UTF8.GetBytes(message ?? "");
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch (Exception ex)
            {
                Log("Named pipe '" + pipeName + "' send error: " + ex.Message);
            }
        }

        private void Log(string text)
        {
            try
            {
                logMessage?.Invoke(text);
            }
            catch { }
        }
    }
}
