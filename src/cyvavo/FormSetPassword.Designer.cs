namespace cyvavo {
    
    
    public partial class FormSetPassword : global::System.Windows.Forms.Form {
        
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private global::System.ComponentModel.IContainer components = null;
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if ((disposing && (this.components != null))) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Windows Form Designer generated code
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new global::System.ComponentModel.Container();
            global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(FormSetPassword));
            this.password = new global::System.Windows.Forms.TextBox();
            this.label2 = new global::System.Windows.Forms.Label();
            this.showCharacters = new global::System.Windows.Forms.CheckBox();
            this.cancelButton = new global::System.Windows.Forms.Button();
            this.okbutton = new global::System.Windows.Forms.Button();
            this.cautionText = new global::System.Windows.Forms.TextBox();
            this.fileName = new global::System.Windows.Forms.TextBox();
            this.operationText = new global::System.Windows.Forms.GroupBox();
            this.applyToFurther = new global::System.Windows.Forms.CheckBox();
            this.linkLabel1 = new global::System.Windows.Forms.LinkLabel();
            this.linkLabel2 = new global::System.Windows.Forms.LinkLabel();
            this.toolTip = new global::System.Windows.Forms.ToolTip(this.components);
            this.operationText.SuspendLayout();
            this.SuspendLayout();
            // 
            // password
            // 
            resources.ApplyResources(this.password, "password");
            this.password.Name = "password";
            this.toolTip.SetToolTip(this.password, resources.GetString("password.ToolTip"));
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.AutoEllipsis = true;
            this.label2.Name = "label2";
            this.toolTip.SetToolTip(this.label2, resources.GetString("label2.ToolTip"));
            this.label2.UseMnemonic = false;
            // 
            // showCharacters
            // 
            resources.ApplyResources(this.showCharacters, "showCharacters");
            this.showCharacters.Name = "showCharacters";
            this.toolTip.SetToolTip(this.showCharacters, resources.GetString("showCharacters.ToolTip"));
            this.showCharacters.UseVisualStyleBackColor = true;
            this.showCharacters.CheckedChanged += new global::System.EventHandler(this.showCharacters_CheckedChanged);
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.toolTip.SetToolTip(this.cancelButton, resources.GetString("cancelButton.ToolTip"));
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new global::System.EventHandler(this.cancelButton_Click);
            // 
            // okbutton
            // 
            resources.ApplyResources(this.okbutton, "okbutton");
            this.okbutton.Name = "okbutton";
            this.toolTip.SetToolTip(this.okbutton, resources.GetString("okbutton.ToolTip"));
            this.okbutton.UseVisualStyleBackColor = true;
            this.okbutton.Click += new global::System.EventHandler(this.okbutton_Click);
            // 
            // cautionText
            // 
            this.cautionText.AcceptsReturn = true;
            resources.ApplyResources(this.cautionText, "cautionText");
            this.cautionText.BackColor = global::System.Drawing.SystemColors.Control;
            this.cautionText.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
            this.cautionText.Name = "cautionText";
            this.toolTip.SetToolTip(this.cautionText, resources.GetString("cautionText.ToolTip"));
            // 
            // fileName
            // 
            resources.ApplyResources(this.fileName, "fileName");
            this.fileName.BackColor = global::System.Drawing.SystemColors.Control;
            this.fileName.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
            this.fileName.Name = "fileName";
            this.toolTip.SetToolTip(this.fileName, resources.GetString("fileName.ToolTip"));
            // 
            // operationText
            // 
            resources.ApplyResources(this.operationText, "operationText");
            this.operationText.BackColor = global::System.Drawing.SystemColors.Control;
            this.operationText.Controls.Add(this.applyToFurther);
            this.operationText.Controls.Add(this.fileName);
            this.operationText.Controls.Add(this.cautionText);
            this.operationText.Controls.Add(this.showCharacters);
            this.operationText.Controls.Add(this.label2);
            this.operationText.Controls.Add(this.password);
            this.operationText.Name = "operationText";
            this.operationText.TabStop = false;
            this.toolTip.SetToolTip(this.operationText, resources.GetString("operationText.ToolTip"));
            // 
            // applyToFurther
            // 
            resources.ApplyResources(this.applyToFurther, "applyToFurther");
            this.applyToFurther.Name = "applyToFurther";
            this.toolTip.SetToolTip(this.applyToFurther, resources.GetString("applyToFurther.ToolTip"));
            this.applyToFurther.UseVisualStyleBackColor = true;
            // 
            // linkLabel1
            // 
            resources.ApplyResources(this.linkLabel1, "linkLabel1");
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabStop = true;
            this.toolTip.SetToolTip(this.linkLabel1, resources.GetString("linkLabel1.ToolTip"));
            this.linkLabel1.LinkClicked += new global::System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // linkLabel2
            // 
            resources.ApplyResources(this.linkLabel2, "linkLabel2");
            this.linkLabel2.Name = "linkLabel2";
            this.linkLabel2.TabStop = true;
            this.toolTip.SetToolTip(this.linkLabel2, resources.GetString("linkLabel2.ToolTip"));
            this.linkLabel2.LinkClicked += new global::System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
            // 
            // this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.linkLabel2);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.operationText);
            this.Controls.Add(this.okbutton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.Name = "FormSetPassword";
            this.toolTip.SetToolTip(this, resources.GetString("$this.ToolTip"));
            this.TopMost = true;
            this.Load += new global::System.EventHandler(this.Form_Load);
            this.operationText.ResumeLayout(false);
            this.operationText.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        
        #endregion
        
        private global::System.Windows.Forms.TextBox password;
        private global::System.Windows.Forms.Label label2;
        private global::System.Windows.Forms.CheckBox showCharacters;
        private global::System.Windows.Forms.Button cancelButton;
        private global::System.Windows.Forms.Button okbutton;
        protected global::System.Windows.Forms.TextBox cautionText;
        private global::System.Windows.Forms.TextBox fileName;
        private global::System.Windows.Forms.GroupBox operationText;
        private global::System.Windows.Forms.CheckBox applyToFurther;
        private global::System.Windows.Forms.LinkLabel linkLabel1;
        protected global::System.Windows.Forms.LinkLabel linkLabel2;
        private global::System.Windows.Forms.ToolTip toolTip;
    }
}
