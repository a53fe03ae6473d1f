/*
 * Exposes an LDC database to COM by forwarding calls to the TngDatabase reached through TngObject.
 * While UpdateMode is one of the two batch modes, the five write calls are queued locally instead
 * of forwarded. UpdateBatch2 later sends that queue, first as one ExecuteBatch request and, if
 * that fails, item by item. Reads and the other calls always go straight through. The mode lives
 * only in this wrapper until the fallback path copies it to TngObject.
 */
using Nordalix.LDC.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Nordalix.Data.Components.Wrapper
{
	[ClassInterface(ClassInterfaceType.None), Guid("7FE47D2A-0DCB-4545-AD7E-A859BBFBBEF7")]
	public class Database : LdcObjectBase<TngDatabase>, IDatabase, IDestroy
	{
		/// <summary>
		/// Set only through UpdateMode, and passed on to TngObject only in the fallback path of
		/// UpdateBatch2.
		/// </summary>
		private ldcUpdateModeEnum updateMode;
		/// <summary>
		/// Holds pending writes in call order. UpdateBatch2 swaps it for an empty list and puts it
		/// back if both send attempts fail.
		/// </summary>
		private List<BatchItem> batch = new List<BatchItem>();

		/// <summary>
		/// Both the plain and the async batch mode queue writes; any other mode sends them at once.
		/// </summary>
		protected bool IsBatchMode()
		{
			return updateMode == ldcUpdateModeEnum.ldcUpdateModeBatch || updateMode == ldcUpdateModeEnum.ldcUpdateModeBatchAsync;
		}

		public string Language
		{
			get { return this.TngObject.Language; }
			set { this.TngObject.Language = value; }
		}

		public ldcUpdateModeEnum UpdateMode
		{
			get { return updateMode; }
			set { updateMode = value; }
		}

		public void AddDatabase(string XML)
		{
			if (IsBatchMode())
			{
				batch.Add(new BatchItem(BatchItemType.AddDatabase, XML));
				return;
			}
			TngObject.AddDatabase(XML);
		}

		public string FindGroups(string Domain, string Search)
		{
			return TngObject.FindGroups(Domain, Search);
		}

		public string FindUsers(string Domain, string Search)
		{
			return TngObject.FindUsers(Domain, Search);
		}

		public string GetDomains()
		{
			return TngObject.GetDomains();
		}

		public object GetFile(int ID)
		{
			return TngObject.GetFile(ID);
		}

		public string getSettings(string Filter)
		{
			return TngObject.getSettings(Filter);
		}

		public string getTemplates()
		{
			return TngObject.getTemplates();
		}

		/// <summary>
		/// The remote method is named XML; the get_ prefix exists only on this side.
		/// </summary>
		public string get_XML(string Filter)
		{
			return TngObject.XML(Filter);
		}

		public object get_XMLCompressed(string SessionIdentifier, string Filter)
		{
			return TngObject.XMLCompressed(SessionIdentifier, Filter);
		}

		public void RemoveDatabase(string XML)
		{
			if (IsBatchMode())
			{
				batch.Add(new BatchItem(BatchItemType.RemoveDatabase, XML));
				return;
			}
			TngObject.RemoveDatabase(XML);
		}

		public void RemoveMember(string XML)
		{
			if (IsBatchMode())
			{
				batch.Add(new BatchItem(BatchItemType.RemoveMember, XML));
				return;
			}
			TngObject.RemoveMember(XML);
		}

		public string SynchronizeADUsers(bool Commit)
		{
			return TngObject.SynchronizeADUsers(Commit);
		}

		/// <summary>
		/// Outside batch mode nothing is queued, so an empty records element is returned without a
		/// call. The queue is detached before sending, so any new writes start a fresh list.
		/// </summary>
		public string UpdateBatch2()
		{
			if (!IsBatchMode())
			{
				return "<records/>";
			}
			var batch = this.batch;
			this.batch = new List<BatchItem>();
			// First try to execute the batch items in one single request.
			try
			{
				// Items serialize as Type and Content pairs, and Async is true only for
				// ldcUpdateModeBatchAsync. A single send attempt means a failure goes to the
				// per-item path without retries.
				return TngObject.Relay.CallMethodXmlResponse("ExecuteBatch",
						new
						{
							Items = batch,
							Async = updateMode == ldcUpdateModeEnum.ldcUpdateModeBatchAsync
						},
						maxSendAttempts: 1);
			}
			catch (Exception firstException)
			{
				Trace.Write($"Failed to execute single-request batch:\\n{firstException}");
				try
				{
					// Copies the local mode to the remote object before replaying, because the
					// result then comes from that object's own UpdateBatch2.
					TngObject.UpdateMode = updateMode;
					foreach (var item in batch)
					{
						// Each item is replayed in queued order as a remote call named after its
						// type. For example, an UpdateFile item becomes an UpdateFile call with
						// the queued XML as Content.
						TngObject.Relay.CallMethodIgnoreResult(item.Type.ToString(),
							new
							{
								Content = item.Content
							}, fireAndForget: false, maxSendAttempts: 1);
					}
					if (updateMode == ldcUpdateModeEnum.ldcUpdateModeBatch || updateMode == ldcUpdateModeEnum.ldcUpdateModeBatchAsync)
					{
						return TngObject.UpdateBatch2();
					}
					return "<records/>";
				}
				catch (Exception secondException)
				{
					Trace.Write($"Failed to execute multi-request batch:\\n{secondException}");
				}
				// If the per-item path also fails, the detached queue is restored and the first
				// exception, not the second, is rethrown. A later UpdateBatch2 therefore resends
				// the same items.
				this.batch = batch;
				throw;
			}
		}

		public void UpdateDatabase(string XML)
		{
			if (IsBatchMode())
			{
				batch.Add(new BatchItem(BatchItemType.UpdateDatabase, XML));
				return;
			}
			TngObject.UpdateDatabase(XML);
		}

		public void UpdateFile(string XML)
		{
			if (IsBatchMode())
			{
				batch.Add(new BatchItem(BatchItemType.UpdateFile, XML));
				return;
			}
			TngObject.UpdateFile(XML);
		}

		public string UpdateSettings(string XML)
		{
			return TngObject.UpdateSettings(XML);
		}

		public void Validate(ldcLogModeEnum LogModeErrors)
		{
			TngObject.Validate(LogModeErrors);
		}

		/// <summary>
		/// Member names double as remote method names in the fallback path and as the Type strings
		/// sent in ExecuteBatch, so renaming one changes what is sent.
		/// </summary>
		private enum BatchItemType
		{
			AddDatabase,
			RemoveDatabase,
			UpdateDatabase,
			RemoveMember,
			UpdateFile,
		}

		private class BatchItem
		{
			/// <summary>
			/// Serializes Type by name, for example "RemoveMember" instead of 3.
			/// </summary>
			[JsonConverter(typeof(StringEnumConverter))]
			public BatchItemType Type;
			public string Content;

			public BatchItem(BatchItemType Type, string Content)
			{
				this.Type = Type;
				this.Content = Content;
			}
		}

	}
}
