/*
 * Result of a command sent to the bridge. Ok counts both Accepted and AssumedAccepted as success;
 * ToString prints the kind, then ": " and the error when one is present.
 */
namespace TriMesh.Core
{
    public sealed class CommandResult
    {
        internal CommandResult(CommandResultKind kind, string error)
        {
            Kind = kind;
            Error = error;
        }

        public CommandResultKind Kind { get; private set; }

        public string Error { get; private set; }

        public bool Ok
        {
            get { return Kind == CommandResultKind.Accepted || Kind == CommandResultKind.AssumedAccepted; }
        }

        public override string ToString()
        {
            return Error != null ? Kind.ToString() + ": " + Error : Kind.ToString();
        }
    }
}
