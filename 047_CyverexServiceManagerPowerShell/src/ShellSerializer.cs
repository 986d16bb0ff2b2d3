/*
 * Turns PowerShell CLIXML text into shell objects. Deserialize hands the text to PSSerializer and
 * then reshapes whatever comes back into a flat array of ShellObject wrappers; results it cannot
 * shape, and exceptions thrown while deserializing or reshaping, are logged as warnings and give
 * an empty sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

using Cyverex.ServiceManager.PowerShell.Contracts;

using log4net;

namespace Cyverex.ServiceManager.PowerShell
{
    public class ShellSerializer : IShellSerializer
    {
        private readonly ILog logger;

        public ShellSerializer(ILog logger)
        {
            this.logger = logger;
        }

        public IEnumerable<IShellObject> Deserialize(string xml)
        {
            // Null or empty text yields an empty sequence without calling the deserializer.
            if (String.IsNullOrEmpty(xml))
                return Enumerable.Empty<IShellObject>();
            try
            {
                object data = PSSerializer.Deserialize(xml);
                if (data is PSObject psObjData)
                {
                    // A wrapped list of PSObjects is flattened, keeping only PSObject items; an
                    // empty list gives no objects, and a list of other items is wrapped whole as
                    // one object.
                    if (psObjData.BaseObject is IList psObjList)
                    {
                        if (psObjList.Count == 0)
                        {
                            return Enumerable.Empty<IShellObject>();
                        }
                        else if (psObjList.Count > 0 && psObjList[0].GetType() == typeof(PSObject))
                        {
                            return psObjList.OfType<PSObject>()
                                .Select(e => new ShellObject(e))
                                .ToArray<IShellObject>();
                        }
                    }
                    return new IShellObject[] { new ShellObject(psObjData) };
                }
                else if (data is IEnumerable<PSObject> psObjSeq)
                {
                    return psObjSeq.Select(item => new ShellObject(item))
                        .ToArray<IShellObject>();
                }
                logger.Warn($"Unable to process PS xml. Type: {data?.GetType()} Xml: {xml}");
            }
            catch (Exception e)
            {
                logger.Warn("Failed to deserialize PS xml: " + xml, e);
            }
            return Enumerable.Empty<IShellObject>();
        }
    }
}
