/*
 * Exception reporting that a patch declaration could not be applied, keeping the underlying cause.
 */
using System;

namespace RenriMex.NativeKit
{
    /// <summary>A <see cref="GamePatchAttribute"/> carrier could not be turned into a patch.</summary>
    internal sealed class GamePatchException : Exception
    {
        public GamePatchException(string message, Exception inner) : base(message, inner) { }
    }
}
