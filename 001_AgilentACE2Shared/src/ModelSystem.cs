using System;
using System.Collections.Concurrent;

namespace Agilent.ACE2.Shared
{
    /// <summary> 
    /// Model for a SystemController
    /// </summary>
    public class ModelSystem : ModelElement
    {
        public ModelSystem()
        {
            ElementType = "System";
        }

        /// <summary>
        /// Gets the name of the host that contains the system controller.
        /// </summary>
        /// <value>The name of the host.</value>
        public string HostName { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(HostName))
            {
                return "System Controller";
            }
            return HostName;
        }
    }
}
