using System.Collections.Generic;
using System.Linq;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// Represents the data in an IO User Model.
    /// </summary>
    public sealed class AceModel : AceModelRestricted
    {



        /// <summary>
        /// Default constructor for the IoModel class.
        /// </summary>
        public AceModel()
        {
        }
        /// <summary>
        /// Add an element to the user model. This will automatically replace existing instances
        /// </summary>
        public void AddElement(ModelElement element)
        {
            base.AddElement(element);
        }
        /// <summary>
        /// This function removes an element from the current agents model build
        /// </summary>
        /// <param name="element">element to delete</param>
        /// <param name="removedModel">The model object where the element should now be placed</param>
        public void DeleteElement(ModelElement element, AceModelRestricted removedModel)
        {
            base.DeleteElement(element, removedModel);
        }
        public void ReplaceElement(ModelElement newElement)
        {
            base.ReplaceElement(newElement);
        }
        public new List<ModelElement> BindParentLinks()
        {
            return base.BindParentLinks();
        }
    }
}
