// Stand-in for the named pipe's Windows-only parts that the agent's Ipc_server calls: PipeSecurity, PipeAccessRule,
// NamedPipeServerStreamAcl.Create, message mode and WaitForPipeDrain, WindowsIdentity.GetCurrent() and the
// well-known accounts' SecurityIdentifier.
// Compiled by the agent only off Windows. The pipe is served by .NET's own NamedPipeServerStream, which on
// Linux is the Unix socket CoreFxPipe_<name> in the temp folder, so any .NET pipe client reaches it.
// Unix sockets carry bytes only, so message mode is served as byte mode (one line is one message),
// and the access rules are kept but not enforced.
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace System.IO.Pipes
{
    public class PipeSecurity
    {
        private readonly List<PipeAccessRule> access_rules = new List<PipeAccessRule>();

        public void AddAccessRule(PipeAccessRule rule)
        {
            access_rules.Add(rule);
        }
    }

    public class PipeAccessRule
    {
        public PipeAccessRule(string identity, PipeAccessRights rights, AccessControlType type)
        {
            Identity = identity;
            Rights = rights;
            Type = type;
        }

        public PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type)
            : this(identity.Value, rights, type)
        {
        }

        public string Identity { get; }
        public PipeAccessRights Rights { get; }
        public AccessControlType Type { get; }
    }

    public static class NamedPipeServerStreamAcl
    {
        public static Pipe_server_stream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity, HandleInheritability inheritability, PipeAccessRights additionalAccessRights)
        {
            return new Pipe_server_stream(new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances,
                PipeTransmissionMode.Byte, options, inBufferSize, outBufferSize));
        }
    }

    // The server end of the pipe, with a WaitForPipeDrain that works on Unix
    public class Pipe_server_stream : Pipe_stream
    {
        private readonly NamedPipeServerStream pipe;

        public Pipe_server_stream(NamedPipeServerStream pipe)
        {
            this.pipe = pipe;
            socket_stream = pipe;
        }

        public bool IsConnected => pipe.IsConnected;

        public Task WaitForConnectionAsync()
        {
            return pipe.WaitForConnectionAsync();
        }

        public void Disconnect()
        {
            pipe.Disconnect();
        }
    }
}

namespace System.Security.Principal
{
    public class WindowsIdentity
    {
        private WindowsIdentity(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity(Environment.UserName);
        }
    }

    // a well-known account by its SID, which is the same in every language of Windows
    public class SecurityIdentifier
    {
        private static readonly Dictionary<WellKnownSidType, string> well_known_sids = new Dictionary<WellKnownSidType, string>
        {
            [WellKnownSidType.NetworkSid] = "S-1-5-2",
            [WellKnownSidType.BuiltinUsersSid] = "S-1-5-32-545",
            [WellKnownSidType.LocalSystemSid] = "S-1-5-18"
        };

        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
        {
            Value = well_known_sids[sidType];
        }

        public string Value { get; }
    }
}
