namespace pelroVo.WindowsForms
{
    partial class PDF_Drawer
    {
        /// <summary> 
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composants

        /// <summary> 
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            hScrollBar1 = new System.Windows.Forms.HScrollBar();
            vScrollBar1 = new System.Windows.Forms.VScrollBar();
            SuspendLayout();
            // 
            // hScrollBar1
            // 
            hScrollBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
            hScrollBar1.Location = new System.Drawing.Point(0, 433);
            hScrollBar1.Name = "hScrollBar1";
            hScrollBar1.Size = new System.Drawing.Size(800, 17);
            hScrollBar1.TabIndex = 0;
            hScrollBar1.ValueChanged += hScrollBar1_ValueChanged;
            // 
            // vScrollBar1
            // 
            vScrollBar1.Dock = System.Windows.Forms.DockStyle.Right;
            vScrollBar1.Location = new System.Drawing.Point(783, 0);
            vScrollBar1.Name = "vScrollBar1";
            vScrollBar1.Size = new System.Drawing.Size(17, 433);
            vScrollBar1.TabIndex = 1;
            vScrollBar1.ValueChanged += vScrollBar1_ValueChanged;
            // 
            // PDF_Drawer
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.White;
            Controls.Add(vScrollBar1);
            Controls.Add(hScrollBar1);
            DoubleBuffered = true;
            Name = "PDF_Drawer";
            Size = new System.Drawing.Size(800, 450);
            Paint += PDF_Drawer_Paint;
            MouseClick += PDF_Drawer_MouseClick;
            Resize += PDF_Drawer_Resize;
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.HScrollBar hScrollBar1;
        private System.Windows.Forms.VScrollBar vScrollBar1;
    }
}
