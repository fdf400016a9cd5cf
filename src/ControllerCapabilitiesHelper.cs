/*
 * Reads integer attributes from a controller capabilities document; each extension method names
 * one node path and attribute and uses 0 as its default.
 */
using System;
using System.Globalization;

namespace RALROVO.ValvaFen.CmdTool
{
    internal static class ControllerCapabilitiesHelper
    {
        internal static int GetIntAttributeValue(this WBXmlDocument controllerCapabilities, string nodePath, string attributeName, int defaultValue = 0)
        {
            int retVal = defaultValue;

            try
            {
                // A null document or missing node short-circuits the chain to null; any exception
                // raised while reading, such as from the attribute lookup, is swallowed below so
                // the method still returns.
                var intAsString = controllerCapabilities?.SelectSingleNode(nodePath)?.Attributes[attributeName]?.Value;
                // Invariant culture and NumberStyles.Integer mean text like " -12 " parses to -12
                // whatever the machine's locale is.
                int.TryParse(intAsString, NumberStyles.Integer, CultureInfo.InvariantCulture, out retVal);
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        /// <summary>
        /// Callers treat a value above 0 as meaning the controller supports boot projects, and
        /// otherwise skip creating one.
        /// </summary>
        internal static int GetBootProjectMaxCount(this WBXmlDocument controllerCapabilities)
        {
            return GetIntAttributeValue(controllerCapabilities, "capabilities/execute/bootproject", "maxcount", 0);
        }

        internal static int GetMaxProgramSize(this WBXmlDocument controllerCapabilities)
        {
            return GetIntAttributeValue(controllerCapabilities, "capabilities/memory/program", "size", 0);
        }

        internal static int GetHmiWebAvailable(this WBXmlDocument controllerCapabilities)
        {
            return GetIntAttributeValue(controllerCapabilities, "capabilities/terminal/hmi/web", "available", 0);
        }

        internal static int GetHmiWebDisableGZip(this WBXmlDocument controllerCapabilities)
        {
            return GetIntAttributeValue(controllerCapabilities, "capabilities/terminal/hmi/web", "disablegzip", 0);
        }

        /// <summary>
        /// A value above 0 lets the upload path clear the OEM parameters directory before starting
        /// the application.
        /// </summary>
        internal static int GetOemParametersSupported(this WBXmlDocument controllerCapabilities)
        {
            return GetIntAttributeValue(controllerCapabilities, "capabilities/execute/oem/parameters", "supported", 0);
        }
    }
}
