/*
 * Holds the plugin data attached to one payment: merchant reference, line item id, paid sum, and
 * payment and discount ids.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	public class ToggleAdditionalData
	{
		public string MerchantRef { get; set; }
		public long LineItemId { get; set; }
		public decimal Sum { get; set; }
		public Guid PaymentId { get; set; }
		public Guid DiscountId { get; set; }
	}
}
