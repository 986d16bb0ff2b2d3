/*
 * Checks that a value is an ADSI security descriptor but keeps none of its content, so it
 * serializes with no data.
 */
using ActiveDs;
using System;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class ADsSecurityDescriptorWrapper
    {
        public ADsSecurityDescriptorWrapper()
        {
        }

        public ADsSecurityDescriptorWrapper(object secDescr)
        {
            if (!(secDescr is IADsSecurityDescriptor))
            {
                throw new ArgumentException();
            }
        }
    }
}
