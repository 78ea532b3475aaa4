// Stand-in for the client end of a named pipe (NamedPipeClientStream) whose WaitForPipeDrain works off Windows,
// for the GUI's Ipc_handler in the tests. It connects to the Unix socket where .NET serves a named pipe
// on Linux, CoreFxPipe_<name> in the temp folder, and throws TimeoutException when nothing answers in time.
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace System.IO.Pipes
{
    public class NamedPipeClientStream : Pipe_stream
    {
        private readonly string socket_path;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        {
            socket_path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        public void Connect(int timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    socket.Connect(new UnixDomainSocketEndPoint(socket_path));
                    socket_stream = new NetworkStream(socket, true);
                    return;
                }
                catch (SocketException)
                {
                    socket.Dispose();
                    if (waited.ElapsedMilliseconds >= timeout)
                        throw new TimeoutException($"The pipe {socket_path} did not answer within {timeout} ms.");
                    Thread.Sleep(50);
                }
            }
        }
    }
}
