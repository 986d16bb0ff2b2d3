/*
 * Extends CyverexObjectRef with one Boolean, NewAddedFalg, and nothing else.
 */
using System;

namespace Cyverex.Api.Graph.Model
{
    public class CyverexReferenceAttributeValueItem : CyverexObjectRef
    {
        public Boolean NewAddedFalg { get; set; }
    }
}
