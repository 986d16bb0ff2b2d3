/*
 * Lets WCF configuration register GZipBehavior as a behavior extension. WCF reads BehaviorType and
 * calls CreateBehavior to get a new instance.
 */
using System;
using System.ServiceModel.Configuration;

namespace Cyverex.PolicyManager.Common.WCF.Behaviors
{
    public class GZipBehaviorExtensionElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(GZipBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new GZipBehavior();
        }
    }
}
