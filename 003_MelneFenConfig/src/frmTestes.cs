namespace MelneFenConfig
{
    /// <summary>
    /// Test window opened by the hidden button2 of frmConfigura.
    /// </summary>
    public class frmTestes : System.Windows.Forms.Form
    {
        public frmTestes()
        {
            this.Text = "Testes";
        }
    }
}
