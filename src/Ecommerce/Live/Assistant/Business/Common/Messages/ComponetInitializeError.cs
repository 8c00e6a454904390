/*
 * Immutable pairing of a component name with an Exception. Both values are set by the internal
 * constructor and cannot change.
 */
using System;

namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class ComponetInitializeError
    {
        internal ComponetInitializeError(string componentName, Exception error)
        {
            ComponentName = componentName;
            Error = error;
        }
        internal string ComponentName { get; }

        internal Exception Error { get; }
    }
}
