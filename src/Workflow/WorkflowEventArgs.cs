/*
 * Event argument types for workflow notices and prompts. The CancelEventArgs-derived ones carry an
 * answer back, since the raiser reads Cancel after invoking its handlers, as
 * ServiceBase.MessWaitConfirm does.
 */
using System;
using System.ComponentModel;
using Zennenex.Product;
using Zennenex.Entities.ZennenexJob;

namespace Zennenex.Services.Workflow {
	public class AlertEventArgs : EventArgs {
		public string Message { get; set; }
		public string Caption { get; set; }

		public AlertEventArgs(string caption, string message) {
			Message = message;
			Caption = caption;
		}
	}
	public class TableEventArgs : EventArgs {

		/// <summary>
		/// A public field rather than a property, assigned only in the constructor but still
		/// writable by handlers.
		/// </summary>
		public ITableConfiguration Table;

		public TableEventArgs(ITableConfiguration tableConfiguration) {
			Table = tableConfiguration;
		}
	}

	/// <summary>
	/// Every value except Cancel is get-only and fixed at construction, so a handler can only
	/// answer through Cancel.
	/// </summary>
	public class MessDialogConfirmEventArgs : CancelEventArgs {
		public MessDialogConfirmEventArgs(ITableConfiguration tableConfiguration, string title, string content, int waitTime,bool isYesNo) {
			this.Table = tableConfiguration;
			this.Title = title;
			this.Content = content;
			this.WaitTime = waitTime;
			this.IsYesNo = isYesNo;
		}
		public ITableConfiguration Table { get; }
		public string Title { get; }

		public string Content { get; }
		public int WaitTime { get; }
		public bool IsYesNo { get; }
	}
	public class WaitUserConfirmExposureEventArgs : CancelEventArgs {
		public WaitUserConfirmExposureEventArgs(ITableConfiguration tableConfiguration,EntityJob job, EntityLayer layer) {
			this.Table = tableConfiguration;
			this.ExposureJob = job;
			this.ExposureLayer = layer;
		}
		public ITableConfiguration Table { get; }
		public EntityJob ExposureJob { get; }
		public EntityLayer ExposureLayer { get; }
	}
	public class WaitUserPlaceBoardEventArgs : CancelEventArgs {

		/// <summary>
		/// Unlike the other args, CurrentTable has a public setter, so handlers may replace it.
		/// </summary>
		public ITableConfiguration CurrentTable { get; set; }
		public WaitUserPlaceBoardEventArgs(ITableConfiguration table) {
			this.CurrentTable = table;

		}
	}
}
