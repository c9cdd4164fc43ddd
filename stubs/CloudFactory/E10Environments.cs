// Stand-in for the maker's E10 environment detection library (Brironix.CloudFactory.EnvironmentDetection),
// which no package registry serves. It holds only what the ERP Analyser's detection calls, and this
// machine has no E10 environment for it to find.
using System;
using System.Collections.Generic;

namespace Brironix.CloudFactory.EnvironmentDetection
{
    /// <summary>
    /// An E10 environment as the E10 detection lists it.
    /// </summary>
    public class E10Environment
    {
    }

    public static class E10Environments
    {
        public static IEnumerable<E10Environment> All { get; } = new E10Environment[0];
    }

    public static class EnvironmentDetectionEvents
    {
        /// <summary>
        /// Raised with each exception that the E10 detection handles itself.
        /// </summary>
        public static event Action<Exception> ExceptionHandled;
    }
}
