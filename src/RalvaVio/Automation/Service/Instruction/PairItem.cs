/*
 * Holds one name and an untyped value, used to build JSON reply objects.
 */
using System.Web;

namespace RalvaVio.Automation.Service.Instruction
{
    public class PairItem
    {
        public string strName;
        public object objValue;
        public PairItem(string DataName, object DataValue)
        {
            strName = DataName;
            objValue = DataValue;
        }
    }
}
