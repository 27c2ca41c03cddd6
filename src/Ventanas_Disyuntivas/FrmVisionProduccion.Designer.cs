namespace BelreVex.Ventanas_Disyuntivas
{
    public partial class FrmVisionProduccion
    {
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "FrmVisionProduccion";
        }

        #endregion
    }
}
