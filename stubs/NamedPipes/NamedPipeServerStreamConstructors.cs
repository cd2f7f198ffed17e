// Stand-in for the NamedPipeServerStreamConstructors helper the original code took from outside (the
// .NET Framework-style NamedPipeServerStream constructor with a PipeSecurity): .NET's NamedPipeServerStreamAcl does the work.
using System.Runtime.Versioning;

namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamConstructors
    {
        [SupportedOSPlatform("windows")]
        public static NamedPipeServerStream New(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        {
            return NamedPipeServerStreamAcl.Create(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                inBufferSize, outBufferSize, pipeSecurity);
        }
    }
}
