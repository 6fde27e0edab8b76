namespace DALRITRO.Server.Setup.DBCustomAction
{
    partial class DBCustomAction
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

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

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.Committed += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_Committed);
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_AfterInstall);
            this.AfterRollback += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_AfterRollback);
            this.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_AfterUninstall);
            this.Committing += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_Committing);
            this.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_BeforeInstall);
            this.BeforeRollback += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_BeforeRollback);
            this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.DBCustomAction_BeforeUninstall);
        }
    }
}
