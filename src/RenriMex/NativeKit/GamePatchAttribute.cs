/*
 * Attribute that mods place, possibly several times, on a class to name a game member to patch:
 * its declaring type, member name, optional overload parameter types and the kind of member.
 */
using System;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Declares a Harmony patch on a game member. The attribute is repeatable and is
    /// applied to a patch carrier class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    internal sealed class GamePatchAttribute : Attribute
    {
        public Type Type { get; }
        public string Member { get; }
        public Type[] Args { get; }
        public GamePatchKind Kind { get; }

        /// <summary>
        /// Leaves every property at its default, so Type, Member and Args are null.
        /// </summary>
        public GamePatchAttribute() { }

        /// <summary>
        /// Defaults to a method patch with no parameter list, so overloads are not narrowed.
        /// </summary>
        public GamePatchAttribute(Type type, string member) : this(type, member, null, GamePatchKind.Method) { }

        public GamePatchAttribute(Type type, string member, Type[] args) : this(type, member, args, GamePatchKind.Method) { }

        /// <summary>A property part takes no parameter list.</summary>
        public GamePatchAttribute(Type type, string member, GamePatchKind kind) : this(type, member, null, kind) { }

        /// <param name="args">Parameter types selecting among overloads; null when not given.</param>
        public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
        {
            Type = type;
            Member = member;
            Args = args;
            Kind = kind;
        }
    }
}
