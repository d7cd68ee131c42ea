/*
 * Defines the message the sync engine sends to listeners. Its class and type tags are fixed when
 * it is built, and the job, file, state, result, debug and progress fields can be changed
 * afterwards. The copy constructor makes a separate notification from an existing one, ToString
 * formats it for traces, and ToPayload turns it into the NUL-terminated UTF-8 bytes that
 * NotificationHandler.SendNotification writes to an IPC connection.
 */
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa;

namespace Obrotro.MeldaRix.GarsaVan
{
    public enum SfNotifClass
    {
        sf_notif_state = 0,
        sf_notif_progress = 1,
        sf_notif_upload_progress = 2
    }

    public enum SfNotifType
    {
        sf_type_file = 0,
        sf_type_job = 1,
        sf_type_listener = 2,
        sf_type_queue = 3,
        sf_type_authentication = 4
    }


    public class Notification
    {
        public SfNotifClass NotificationClass { get; private set;}
        public SfNotifType NotificationType { get; private set; }

        internal SyncJob Job {get; set; }

        public string FilePath { get; set; }
        public int State { get; set; }
        public JalvaRa.SyncEngine.SfResult Result { get; set; }
        public string DebugString { get; set; }
        public Progress OverallProgress { get; set; }

        public Notification(SfNotifClass notifClass, SfNotifType notifType)
        {
            NotificationClass = notifClass;
            NotificationType = notifType;
        }

        /// <summary>
        /// Job and Result are assigned as they are, so the copy refers to the same job.
        /// OverallProgress is rebuilt through Progress's own constructor when it is present, and
        /// stays null otherwise.
        /// </summary>
        public Notification(Notification rhs)
            : this(rhs.NotificationClass, rhs.NotificationType)
        {
            Job = rhs.Job;
            FilePath = rhs.FilePath.SafeStringCopy();
            State = rhs.State;
            Result = rhs.Result;
            DebugString = rhs.DebugString.SafeStringCopy();
            OverallProgress = rhs.OverallProgress != null ? new Progress(rhs.OverallProgress) : null;
        }

        public override string ToString()
        {
            // A notification with no job attached prints Job Id 0.
            return string.Format("Notification(Job Id {0}, Class:{1}, Type:{2}, Result:{3}, State:{4}, FilePath:{5}, DebugString:{6})", this.Job == null ? 0 : this.Job.Id, NotificationClass, NotificationType, this.Result, this.State, this.FilePath, this.DebugString);
        }

		public byte[] ToPayload()
		{
			// The appended "\0" ends the string, matching the NUL-terminated strings that
			// ValidateHandShake sends.
			var payload = ResponseSerializer.FromNotication(this) + "\0";
			return System.Text.Encoding.UTF8.GetBytes(payload);
		}
	}
}
