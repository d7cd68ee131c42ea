using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Models;
using System;
using MeldaRix.Api.Client.Extensions;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
	/// <summary>
	/// Query call that reads the lock on one file and maps it to a FileLockResponse; runs only
	/// after ValidateParameters accepts FileId.
	/// </summary>
	public class FileLockGetCall : IApiCall<global::MeldaRix.Api.Client.Models.FileLock, FileLockResponse>
	{
		public string FileId { get; set; }
		public string ZKProxyUriBase { get; set; }

		/// <summary>
		/// The Select chain limits the response to the four fields FileLockResponse reads; any
		/// property added there must also be selected here or it arrives unset.
		/// </summary>
		public IQuery<global::MeldaRix.Api.Client.Models.FileLock> Query(IInternalMeldaRixClient api)
		{
			return api
				.FileLock
				.GetByItem(Extensions.GetUri(api.Items, this.FileId, ZKProxyUriBase))
				.Select(fileLock => fileLock.LockId)
				.Select(fileLock => fileLock.LockType)
				.Select(fileLock => fileLock.Owner.Id)
				.Select(fileLock => fileLock.ExpirationTimeInMinutes);
		}

		public FileLockResponse Result(global::MeldaRix.Api.Client.Models.FileLock result)
		{
			return new FileLockResponse(result);
		}

		public bool ValidateParameters()
		{
			return ParameterValidation.ValidateItemId(FileId);
		}

		public string ParametersToString()
		{
			return string.Format("ApiCall FileLockGet: FileId='{0}'",FileId);
		}
	}

	public class FileLockResponse
	{
		internal FileLockResponse() { }

		/// <summary>
		/// Reads Owner.Id and LockType.Enum directly, so a lock returned without an owner or lock
		/// type cannot be mapped.
		/// </summary>
		internal FileLockResponse(global::MeldaRix.Api.Client.Models.FileLock filelock)
		{
			this.LockId = filelock.LockId;
			this.LockType = filelock.LockType.Enum;
			this.OwnerId = filelock.Owner.Id;
			this.ExpirationTimeInMinutes = filelock.ExpirationTimeInMinutes;
		}

		/// <summary>
		/// Gets the lock's unique identifier when getting a lock. A new lock ID is generated when getting a lock.
		/// </summary>
		public string LockId { get; internal set; }
		
		/// <summary>
		/// Gets the type of lock specified.
		/// </summary>
		public global::MeldaRix.Api.Client.Models.LockType? LockType { get; internal set; }

		/// <summary>
		/// Gets the id of the user who locked the file
		/// </summary>
		public string OwnerId { get; internal set; }
				
		/// <summary>
		/// Gets the expiration time (in minutes) for the lock. If this value is equal to 0, the lock has expired.
		/// </summary>
		public int? ExpirationTimeInMinutes { get; internal set; }
	}
}
