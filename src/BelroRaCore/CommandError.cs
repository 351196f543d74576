/*
 * Exception that pairs a short error code with its human-readable detail message.
 */
using System;

namespace Oxide.Plugins.BelroRaCore;

public sealed class CommandError : Exception
{
    public readonly string Code;

    public CommandError(string code, string detail)
        : base(detail)
    {
        Code = code;
    }
}
