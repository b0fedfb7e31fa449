using System;

namespace TriMesh.Core
{
    /// <summary>Direction to drive a shade; <see cref="Stop"/> halts one that's travelling.</summary>
    public enum Direction { Up, Down, Stop }

    /// <summary>How a position percentage is read: as percent open or as percent closed.</summary>
    public enum PositionScale { PercentOpen, PercentClosed }

    /// <summary>
    /// One shade's position commands; the done callback reports the outcome.
    /// </summary>
    public interface IShadeCommands
    {
        /// <summary>Travels the shade to the given percentage; <paramref name="done"/> reports the result.</summary>
        void MoveTo(string uid, double percentOpen, Action<CommandResult> done);

        /// <summary>Drives the shade in <paramref name="direction"/> (<see cref="Direction.Stop"/> halts it); <paramref name="done"/> reports the result.</summary>
        void Move(string uid, Direction direction, Action<CommandResult> done);
    }

    /// <summary>
    /// One group's commands.
    /// </summary>
    public interface IGroupCommands
    {
        /// <summary>Travels the whole group to the given percentage; <paramref name="done"/> reports the result.</summary>
        void GroupMoveTo(string protocol, string groupId, double percentOpen, Action<CommandResult> done);

        /// <summary>Drives the whole group in <paramref name="direction"/>; <paramref name="done"/> reports the result.</summary>
        void GroupMove(string protocol, string groupId, Direction direction, Action<CommandResult> done);
    }

    /// <summary>A shade's buttons, open/close by toggle, and direct positioning.</summary>
    public interface IShadeControl
    {
        /// <summary>Opens the shade.</summary>
        void OpenShade();

        /// <summary>Closes the shade.</summary>
        void CloseShade();

        /// <summary>Halts travel.</summary>
        void StopShade();

        /// <summary>Travels straight to <paramref name="percentOpen"/>.</summary>
        void GoTo(double percentOpen);

        /// <summary>Flips between open and closed, as a button does.</summary>
        void Toggle();
    }
}
