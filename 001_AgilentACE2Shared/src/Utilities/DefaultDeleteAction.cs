/*
 * Builds the default outcome of deleting a device: the element returned by MakeCopy, with Deleted
 * set to true.
 */
using System.Collections.Generic;

namespace Agilent.ACE2.Shared.Utilities
{
    public class DefaultDeleteAction
    {
        public static List<ModelElement> DefaultDeleteDevice(string id, AceModelRestricted model)
        {
            ModelElement deletedDeviceCopy = null;
            ModelElement deletedDevice = model.FindElementById(id);
            if (deletedDevice != null)
            {
                deletedDeviceCopy = deletedDevice.MakeCopy();
                deletedDeviceCopy.Deleted = true;
            }

            // An unknown id still yields a list with one element, and that element is null.
            return new List<ModelElement>() { deletedDeviceCopy };
        }
    }
}
