/*
 * Builds flat JSON objects for reply data, either from name/value pairs, where each value is
 * stored as its ToString text, or from a string-to-int dictionary, where the numbers are kept as
 * numbers.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RalvaVio.Automation.Service.Instruction
{
    public abstract class HxInsParser
    {
        public static JObject ReturnDataWrapper(params PairItem[] items)
        {
            JObject joResult = new JObject();
            foreach (PairItem item in items)
            {
                // A null objValue throws here, and so does a repeated name, because JObject.Add
                // rejects duplicate properties.
                joResult.Add(item.strName, item.objValue.ToString());
            }
            return joResult;
        }

        public static JObject ReturnDataWrapper(Dictionary<string, int> data)
        {
            JObject joResult = new JObject();
            foreach (var item in data)
            {
                joResult.Add(item.Key, item.Value);
            }
            return joResult;
        }
    }
}
