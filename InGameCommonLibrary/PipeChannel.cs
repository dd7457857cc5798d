using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace InGameCommonLibrary
{
    /// <summary>
    /// The channel between host and service: a named pipe each, one text line per request and
    /// one line back.
    /// </summary>
    public static class PipeChannel
    {
        /// <summary>The service listens here for the host's commands.</summary>
        public const string ServicePipeName = "InGameService.Commands";
        /// <summary>The host listens here for the service's notifications.</summary>
        public const string HostPipeName = "InGameHost.Notifications";

        /// <summary>
        /// Sends one line and returns the reply, or null when the other side's pipe does not
        /// appear within the timeout or the exchange fails.
        /// </summary>
        public static string Send(string pipeName, string line, int timeout = 1000)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    client.Connect(timeout);
                    var writer = new StreamWriter(client);
                    writer.WriteLine(line);
                    writer.Flush();
                    return new StreamReader(client).ReadLine();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Task<string> SendAsync(string pipeName, string line, int timeout = 1000)
        {
            return Task.Run(() => Send(pipeName, line, timeout));
        }
    }

    /// <summary>
    /// Listens on a named pipe on a background thread and answers each line with what the
    /// handler returns.
    /// </summary>
    public class PipeListener
    {
        private readonly string pipeName;
        private readonly Func<string, string> handler;
        private NamedPipeServerStream server;
        private volatile bool stopped = false;

        public PipeListener(string pipeName, Func<string, string> handler)
        {
            this.pipeName = pipeName;
            this.handler = handler;
        }

        public void Start()
        {
            server = createServer();
            new Thread(listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
            server.Dispose();
        }

        private void listen()
        {
            while (!stopped)
            {
                var connection = server;
                try
                {
                    connection.WaitForConnection();
                    // The next instance opens before this one closes, so a caller that comes
                    // meanwhile still finds the pipe.
                    server = createServer();
                    var reader = new StreamReader(connection);
                    var writer = new StreamWriter(connection);
                    writer.WriteLine(handler(reader.ReadLine()));
                    writer.Flush();
                    // Waits until the caller has read the reply and closed its end.
                    reader.ReadLine();
                }
                catch (Exception)
                {
                    if (!stopped && server == connection)
                    {
                        server = createServer();
                    }
                }
                finally
                {
                    connection.Dispose();
                }
            }
            server.Dispose();
        }

        private NamedPipeServerStream createServer()
        {
            // The service runs elevated, so its pipe lets the user's unelevated host in too.
            // Pipes under Mono on Unix take no access rules.
            PipeSecurity security = null;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
        }
    }
}
