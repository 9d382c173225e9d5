namespace RatingTableUpdater
{
    partial class DriveAddressForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.addressLabel = new System.Windows.Forms.Label();
            this.addressUpDown = new System.Windows.Forms.NumericUpDown();
            this.ki485CheckBox = new System.Windows.Forms.CheckBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.addressUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // addressLabel
            // 
            this.addressLabel.AutoSize = true;
            this.addressLabel.Location = new System.Drawing.Point(12, 14);
            this.addressLabel.Name = "addressLabel";
            this.addressLabel.Size = new System.Drawing.Size(107, 13);
            this.addressLabel.TabIndex = 0;
            this.addressLabel.Text = "Drive serial address:";
            // 
            // addressUpDown
            // 
            this.addressUpDown.Location = new System.Drawing.Point(150, 12);
            this.addressUpDown.Maximum = new decimal(new int[] {
            247,
            0,
            0,
            0});
            this.addressUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.addressUpDown.Name = "addressUpDown";
            this.addressUpDown.Size = new System.Drawing.Size(60, 20);
            this.addressUpDown.TabIndex = 1;
            this.addressUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // ki485CheckBox
            // 
            this.ki485CheckBox.AutoSize = true;
            this.ki485CheckBox.Location = new System.Drawing.Point(15, 42);
            this.ki485CheckBox.Name = "ki485CheckBox";
            this.ki485CheckBox.Size = new System.Drawing.Size(142, 17);
            this.ki485CheckBox.TabIndex = 2;
            this.ki485CheckBox.Text = "Using a KI-485 adapter";
            this.ki485CheckBox.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(54, 72);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(135, 72);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // DriveAddressForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(224, 107);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.ki485CheckBox);
            this.Controls.Add(this.addressUpDown);
            this.Controls.Add(this.addressLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DriveAddressForm";
            this.ShowInTaskbar = false;
            this.Text = "Drive Address";
            ((System.ComponentModel.ISupportInitialize)(this.addressUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label addressLabel;
        private System.Windows.Forms.NumericUpDown addressUpDown;
        private System.Windows.Forms.CheckBox ki485CheckBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
