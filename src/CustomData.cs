/*
 * Holds a product's code and specification details; ToString returns the object serialized as
 * JSON.
 */
using BelviLix.Plugins;

namespace DalneNex.Connect.Revit.Zalvevel
{
    public class CustomData
    {
        public string ProductCode { get; set; }
        public string SpecificationDetails { get; set; }

        public override string ToString()
        {
            return JSonSerializeUtils.SerializeObject(this);
        }
    }
}
