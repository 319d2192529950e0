/*
 * Declares two enums and the Windows service shell named LORVOLIX. The service keeps the
 * ProgramStartup instance it is built with and does nothing in OnStart. On stop it calls the
 * static ProgramStartup.Stop, so shutdown goes through that class rather than through the stored
 * handle.
 */
using System.ComponentModel;
using System.ServiceProcess;
using WebPortal.Services;

namespace LORVOLIX
{
    public enum WebPortalReportStatus
    {
        None,
        Locked,
        RaceContition,
        NoData,
        Error,
        Ok
    }

    public enum WebPortalCommand
    {
        None,
        PatientResults
    }

    [System.ComponentModel.DesignerCategory("code")]
    public class LorvolixService : ServiceBase
    {
        private ProgramStartup programHandle = null;
        private System.ComponentModel.IContainer components;

        public LorvolixService(ProgramStartup ps)
        {
            InitializeComponent();
            programHandle = ps;
        }

        protected override void OnStart(string[] args)
        {
        }

        protected override void OnStop()
        {
            ProgramStartup.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the name the service is installed under, or the service control
        /// manager cannot start it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "LORVOLIX";
        }
    }
}
