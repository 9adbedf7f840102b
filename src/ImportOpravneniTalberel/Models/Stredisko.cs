/*
 * Data holder with no logic; its six properties only store values that other code sets and reads.
 */
namespace SluzbyAplikaci.ImportOpravneniTalberel.Models
{
    public class Stredisko
    {
        public int id { get; set; }
        public string idTalberel { get; set; }
        public string kst { get; set; }
        public string rodicovskeId { get; set; }
        public int maPotomka { get; set; }
        public bool prirazeno { get; set; }
    }
}
