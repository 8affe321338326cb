/*
 * Carries one product's descriptive and licensing fields and turns them into a single
 * semicolon-separated line and back. ToString writes the seven fields in the order that the string
 * constructor reads them.
 */
using System;
using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    public class ProductInfo
    {
        public ProductInfo(int Product_, string EngName, int Level, string FaName, string Checksum, string Key, bool useDongle)
        {
            this.Product_ = Product_;
            this.EngName = EngName;
            this.Level = Level;
            this.FaName = FaName;
            this.Checksum = Checksum;
            this.Key = Key;
            this.UseDongle = useDongle;
        }
        public ProductInfo(string info)
        {
            // Fewer than seven parts throw IndexOutOfRangeException, and extra parts are ignored;
            // a field containing ';' shifts every later field.
            string[] tmp=info.Split(';');
            Product_ = int.Parse(tmp[0]);
            EngName = tmp[1];
            Level = int.Parse(tmp[2]);
            FaName = tmp[3];
            Checksum = tmp[4];
            Key = tmp[5];
            UseDongle = bool.Parse(tmp[6].ToString());
        }
        public int Product_ { get; set; }
        public string EngName { get; set; }
        public int Level { get; set; }
        public string FaName { get; set; }
        public string Checksum { get; set; }
        public string Key { get; set; }
        public bool UseDongle { get; set; }

        /// <summary>
        /// Example: (3, "Pro", 2, "X", "c", "k", true) gives "3;Pro;2;X;c;k;True", which bool.Parse
        /// reads back.
        /// </summary>
        public string ToString()
        {
            return Product_ + ";" + EngName + ";" + Level + ";" + FaName + ";" + Checksum + ";" + Key + ";" + UseDongle.ToString();
        }
    }
}
