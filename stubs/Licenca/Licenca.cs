// Stand-in for the licence component (CAlbeTorLic and CDalnefenLicModulos), outside code that can't
// be had here. It holds no keys and always refuses: Init_NaoGasta and Init_CheckOnly answer 0, so the
// code behind each licence check never runs.
using System.Reflection;

namespace MelneFen
{
    public class CAlbeTorLic
    {
        /// <summary>
        /// The eight Base64 RSA parameters of a licence key.
        /// </summary>
        public class ass
        {
            public string Modulus = "";
            public string Esponent = "";
            public string P = "";
            public string Q = "";
            public string DP = "";
            public string DQ = "";
            public string InverseQ = "";
            public string D = "";
        }

        public void LoadAss(Assembly a)
        {
        }

        public ass getAss(int index)
        {
            return new ass();
        }

        public int Init_NaoGasta(string server, string db, string uid, string pwd)
        {
            return 0;
        }

        public string getDataExpiraContrato()
        {
            return "";
        }
    }

    public class CDalnefenLicModulos
    {
        public void LoadAss(string modulus, string exponent, string p, string q, string dp, string dq, string inverseQ, string d)
        {
        }

        public int Init_CheckOnly(string server, string db, string uid, string pwd, int mvNum, string modulo)
        {
            return 0;
        }

        public string getDataExpiraContrato()
        {
            return "";
        }
    }
}
