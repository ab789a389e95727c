using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// Provides a markup of actions on commands received from the API.
    /// </summary>
    public class ApiActions : Dictionary<string, Action<ServiceParameters>>
    {
    }
}
