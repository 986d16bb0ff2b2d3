/*
 * Extends the object reference model with a single extra boolean flag, NewAddedFalg.
 */
namespace Cyverex.Api.Core.Model
{

    public class CyverexReferenceAttributeValueItem: CyverexObjectRef
    {
        public bool NewAddedFalg { get; set; }
       
    }
}
