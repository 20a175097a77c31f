/*
 * Exception with no members of its own, told apart only by its type.
 */
using System;

namespace Elnero.Playback.Shared.Exceptions
{
    public class CheckinDisabledException : Exception
    {

    }
}
