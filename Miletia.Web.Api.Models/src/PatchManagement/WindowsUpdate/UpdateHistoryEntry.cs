/*
 * One Windows Update history record whose Fingerprint and Thumbprint share a single backing
 * string. A value that parses as a Guid is reported only through Fingerprint, and anything else
 * only through Thumbprint. Each setter refuses to overwrite a stored value that belongs to the
 * other property, so an entry holds one kind of identity at a time.
 */
using System;
using Newtonsoft.Json;
using Miletia.Common.Api;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	[Serializable]
	public class UpdateHistoryEntry : IApiModel
	{
		// Private fields

		private string _thumbprint;

		// Public properties

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Title { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Guid UpdateIdentifier { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[Obsolete("Property kept for retro-compatibility but updated for processing with thumbprint property", false)]
		public Guid Fingerprint
		{
			get
			{
				Guid identifier;
				// A null or non-Guid backing value reads as Guid.Empty, which DefaultValueHandling
				// then leaves out of JSON.
				if(!Guid.TryParse(_thumbprint, out identifier))
				{
					return default(Guid);
				}
				return identifier;
			}
			set
			{
				Guid identifier;
				// Fingerprint may replace an empty slot or an earlier Guid string, but not a
				// stored thumbprint.
				if(!String.IsNullOrWhiteSpace(_thumbprint) && !Guid.TryParse(_thumbprint, out identifier))
				{
					throw new InvalidOperationException("Unable to set the fingerprint because it is used by thumbprint");
				}
				// Stores the Guid's default text form so that it parses back; the Thumbprint
				// getter then returns null for it.
				_thumbprint = String.Format("{0}", value);
			}
		}
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Thumbprint
		{
			get
			{
				Guid identifier;
				// Guid text is hidden here so a fingerprint never shows up as a thumbprint; null
				// or whitespace is returned as stored.
				if(Guid.TryParse(_thumbprint, out identifier))
				{
					return null;
				}
				return _thumbprint;
			}
			set
			{
				Guid identifier;
				// Thumbprint may replace another non-Guid string or an empty slot, but not a
				// stored fingerprint. Guid text assigned here is accepted and later appears only
				// through Fingerprint.
				if(!String.IsNullOrWhiteSpace(_thumbprint) && Guid.TryParse(_thumbprint, out identifier))
				{
					throw new InvalidOperationException("Unable to set the thumbprint because it is used by fingerprint");
				}
				_thumbprint = value;
			}
		}
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public DateTime Date { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public UpdateOperation Operation { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public OperationResultCode ResultCode { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Description { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public ServerSelection ServerSelection { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Guid? ServiceIdentifier { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Uri SupportUrl { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string ErrorCode { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string ErrorMessage { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public UpdateCategory Category { get; set; }
	}
}
