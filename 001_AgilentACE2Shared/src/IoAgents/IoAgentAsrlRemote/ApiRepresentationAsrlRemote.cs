namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote
{
    using Tlo.Kf.Comm;

    /// <summary>
    /// Converts a remote serial interface element into the parameter dictionary the UI edits.
    /// </summary>
    public class ApiRepresentationAsrlRemote
    {
        /// <summary>
        /// Puts the interface's state (its configuration record) into a dictionary for the UI.
        /// </summary>
        /// <param name="module">The agent that makes the interface's configuration record.</param>
        /// <param name="intf">The remote serial interface element containing the current state.</param>
        /// <returns>A dictionary containing the parameters to send to the UI</returns>
        public static ArgMap MakeInterfaceParameters(IoAgentModuleAsrlRemote module, ModelInterfaceAsrlRemote intf)
        {
            ArgMap parameters = new ArgMap();
            parameters["DeviceIdentifier"] = intf.VisaInterfaceId;

            var rep = module.CreateInterfaceRepresentation(intf);

            foreach (string key in rep.GetAllPropertyNames())
            {
                parameters[key] = rep.GetProperty(key);
            }

            return parameters;
        }
    }
}
