using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller does not support the requested API version; <see cref="MaxVersion"/> is the highest it supports.
    /// </summary>
    public class ControllerApiVersionIncompatibleException : Exception
    {
        public ControllerApiVersionIncompatibleException(int maxVersion, Exception innerException)
            : base($"Controller API version not supported. Highest supported version: {maxVersion}.", innerException)
        {
            MaxVersion = maxVersion;
        }

        public int MaxVersion { get; }
    }
}
