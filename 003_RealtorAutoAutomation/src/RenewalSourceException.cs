/*
 * Declares an exception whose only constructor hands its message to the base Exception.
 */
using System;

namespace RealtorAuto.Automation;

internal sealed class RenewalSourceException : Exception {
    public RenewalSourceException(string message)
        : base(message) {
    }
}
