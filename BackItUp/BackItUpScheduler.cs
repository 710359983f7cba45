using System;
using System.Web;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Scheduling;
using System.Data.SqlClient;


namespace BackItUp
{
    public class BackItUpScheduler : SchedulerClient
    {
        //Private Var declaration
        private BackItUp BackItUpClass = new BackItUp();

        public BackItUpScheduler(ScheduleHistoryItem objScheduleHistoryItem)
        {
            // The scheduler passes its history item in here, and DoWork records its success flag
            // and log notes on it, so it must be set before DoWork runs.
            this.ScheduleHistoryItem = objScheduleHistoryItem;
        }


        /// <summary>
        /// Exceptions never leave this method; a failed backup is marked unsuccessful, its details
        /// are logged to the history, reported through Errored and then logged.
        /// </summary>
        public override void DoWork()
        {
            //Try-Catch the DoWork method
            try
            {
                //Call executeBackup Method
                BackItUpClass.executeBackup();

                //Set backup to successful in the database
                ScheduleHistoryItem.Succeeded = true;

                //Append success note at the end
                this.ScheduleHistoryItem.AddLogNote("BackUp Completed Successfully!");
            }
            catch (Exception ex)
            {
                //Set backup to unsuccessful in the database
                ScheduleHistoryItem.Succeeded = false;

                //Append backup failed message
                this.ScheduleHistoryItem.AddLogNote(String.Format("Backup Failed! {0}", ex.ToString()));

                //Handle DNN error
                this.Errored(ref ex);

                //Log the Exception
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }
        }
    }
}
