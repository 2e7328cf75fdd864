namespace MelneFenConfig
{
    /// <summary>
    /// Test window opened by the hidden butTestes of frmConfigura.
    /// </summary>
    public class frmTestes : System.Windows.Forms.Form
    {
        public frmTestes()
        {
            this.Text = "Testes";
        }
    }
}
