/*
 * Holds one database parameter as name, type and value text plus a size. The three-argument
 * constructor fixes TypeSize at 0, and the four-argument constructor takes it from the caller.
 */
namespace DepoSevk
{
    public class DataBaseParametre
    {
        public string ParametreName { get; set; }
        public string ParametreType { get; set; }
        public string ParametreValue { get; set; }
        public int TypeSize { get; set; }

        public DataBaseParametre()
        {
        }

        public DataBaseParametre(string name, string Type, string Value)
        {
            this.ParametreName = name;
            this.ParametreType = Type;
            this.ParametreValue = Value;
            this.TypeSize = 0;
        }

        public DataBaseParametre(string name, string Type, string Value, int typeSize)
        {
            this.ParametreName = name;
            this.ParametreType = Type;
            this.ParametreValue = Value;
            this.TypeSize = typeSize;
        }
    }
}
