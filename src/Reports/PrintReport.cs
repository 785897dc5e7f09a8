/*
 * Builds receipt markup for the cheque printer as XElement trees and prints it through the
 * operation service. PrintToggleDocument wraps a body from the caller between a header taken from
 * settings, a centred operation title, and a footer taken from settings. It then sends the result
 * to the receipt printer, or only logs a warning when none is configured. PrintBalance,
 * PrintCreatedDigitalCard and PrintReplenishmentCard build such bodies from service answers,
 * dividing amounts by 100 and rounding them to two places. The helpers are iterators, so settings
 * and answers are read only when the XElement constructor enumerates them.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.UseTogglePlugin.Properties;
using Brarovo.Front.Api.UseTogglePlugin.Resources;
using Brarovo.Front.Api.UseTogglePlugin.Sql;
using Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Brarovo.Front.Api.UseTogglePlugin.Reports
{
	static class PrintReport
	{
		public static void PrintToggleDocument(this IOperationService os, string OperationType, IEnumerable<XElement> document)
		{
			// A null printer skips printing with only a warning, so the caller gets no error.
			var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);
			if (printer != null)
			{
				PluginContext.Log.Info(string.Format("PrinterID : {0}", printer.Id));
				PluginContext.Log.Info("Generating report...");

				// The order of the children fixes the printed layout: header, title, body, then
				// footer; each iterator is expanded into child elements at this point.
				var content = new XElement("doc",
										  AddHeader(),
										  AddOperationType(OperationType),
										  document,
										  AddFooter()
										  );

				var doc = new Document { Markup = content };
				PluginContext.Log.Info("Report has been generated.");
				PluginContext.Log.Info("Try to print...");
				// The boolean result of Print is only logged; a failed print is not reported to
				// the caller.
				PluginContext.Log.Info(os.Print(printer, doc, false) ? "PrintCheque completed." : "PrintCheque not completed.");
			}
			else
				PluginContext.Log.Warn("No receipt printer configured.");

		}

		private static IEnumerable<XElement> AddOperationType(string OperationType)
		{
			// The title is a single centred line in the f1 font tag.
			yield return new XElement("center",
									 new XElement("f1", OperationType));
		}

		/// <summary>
		/// Footer1 lines print in f0 and Footer2 lines in f1. The pagecut is emitted only inside
		/// the Footer2 branch, so when Footer2 is null no cut follows the footer.
		/// </summary>
		static IEnumerable<XElement> AddFooter()
		{
			if (Settings.Default.Footer1 != null)
			{
				foreach (var t in Settings.Default.Footer1)
				{
					yield return new XElement("center",
														 new XElement("f0", t));
				}
			}
			if (Settings.Default.Footer2 != null)
			{
				foreach (var t in Settings.Default.Footer2)
				{
					yield return new XElement("center",
														 new XElement("f1", t));
				}

				yield return new XElement("pagecut");
			}
		}
		/// <summary>
		/// Header1 to Header3 print in the font tags f2, f1 and f0 in turn, each line centred; a
		/// null list is skipped.
		/// </summary>
		static IEnumerable<XElement> AddHeader()
		{
			if (Settings.Default.Header1 != null)
				foreach (var t in Settings.Default.Header1)
				{
					yield return new XElement("center",
														 new XElement("f2", t));
				}
			if (Settings.Default.Header2 != null)
				foreach (var t in Settings.Default.Header2)
				{
					yield return new XElement("center",
														 new XElement("f1", t));
				}
			if (Settings.Default.Header3 != null)
				foreach (var t in Settings.Default.Header3)
				{
					yield return new XElement("center",
													  new XElement("f0", t));
				}
			// The np break is added only when Header3 has at least one line. With Header3 empty or
			// null, no break separates the header from the title, whatever Header1 and Header2
			// hold.
			if (Settings.Default.Header3?.Count > 0)
				yield return new XElement("np");
		}

		/// <summary>
		/// Expects a non-null card whose ValueSplit is set; the expiry pair is left out when
		/// ExpiryTime is null.
		/// </summary>
		public static IEnumerable<XElement> PrintBalance(UseToggleCardsAnswerCards useToggleCardsAnswerCardsData)
		{
			yield return new XElement("np");

			yield return new XElement("f1",
												 new XElement("pair",
															  new XAttribute("left", Language.Card),
															  new XAttribute("right", useToggleCardsAnswerCardsData.CardReference)));
			// Expiry is converted to local time and printed as hours:minutes:seconds followed by
			// year-month-day.
			if (useToggleCardsAnswerCardsData.ExpiryTime != null)
				yield return new XElement("pair",
															  new XAttribute("left", Language.ExpiriedDate),
															  new XAttribute("right", useToggleCardsAnswerCardsData.ExpiryTime.Value.ToLocalTime().ToString("HH:mm:ss yyyy-MM-dd")));

			// A pair with an empty right side serves as a subheading for the Tender and Discount
			// lines below it.
			yield return new XElement("pair",
												   new XAttribute("left", Language.Balance1),
												   new XAttribute("right", ""));
			// A raw Tender of 12345 prints as 123.45; ToEven rounding sends a midpoint third
			// decimal to the even digit, so 0.125 becomes 0.12.
			yield return new XElement("pair",
												   new XAttribute("left", Language.Tender),
												   new XAttribute("right", decimal.Round(((decimal)useToggleCardsAnswerCardsData.ValueSplit.Tender / 100), 2, MidpointRounding.ToEven).ToString("F")));
			yield return new XElement("pair",
												   new XAttribute("left", Language.Discount),
												   new XAttribute("right", decimal.Round(((decimal)useToggleCardsAnswerCardsData.ValueSplit.Discount / 100), 2, MidpointRounding.ToEven).ToString("F")));
			yield return new XElement("np");
		}

		public static IEnumerable<XElement> PrintCreatedDigitalCard(List<CreateOrderAnswer> createOrderAnswers, IOrder order)
		{
			yield return new XElement("np");
			yield return new XElement("left",
										 AddOrderInfo(order));
			yield return new XElement("np");
			// Checks run in order. Any answer without a digital-card response prints a three-line
			// centred warning. Otherwise, any answer with an empty LineItems list prints a
			// two-line warning. Cards print only when both checks pass, and one bad answer
			// suppresses every card.
			if (createOrderAnswers.Any(cda => cda.UseToggleCreateDigitalAnswer == null))
			{
				PluginContext.Log.Error("PrintReport.PrintCreatedDigitalCard :: Not printed, because .UseToggleCreateDigitalAnswer.CreateOrder.LineItems is null.");
				yield return new XElement("wrap",
											 new XElement("center",
												 new XElement("f1", Language.WARNINGONEORMORE)));
				yield return new XElement("wrap",
											 new XElement("center",
												 new XElement("f1", Language.WARNINGONEORMORECARDNOTCREATED)));
				yield return new XElement("wrap",
											 new XElement("center",
												 new XElement("f1", Language.PLEASECANCELTHISORDERANDTRYAGAIN)));
			}
			else if (createOrderAnswers.Any(cda => !cda.UseToggleCreateDigitalAnswer.CreateOrder.LineItems.Any()))
			{
				PluginContext.Log.Error("PrintReport.PrintCreatedDigitalCard :: Not printed, not printed, because .UseToggleCreateDigitalAnswer.CreateOrder.LineItems empty.");
				yield return new XElement("left",
											 new XElement("f1", Language.WARNINGONEORMORECARDNOTCREATED));
				yield return new XElement("left",
											 new XElement("f1", Language.PLEASECANCELTHISORDERANDTRYAGAIN));
			}
			else
			{
				// Each answer prints its product name and a rule. Each line item then prints the
				// card number, PIN, initial balance and a QR code of the card reference. A missing
				// card prints 'No card number', an empty PIN and 0.00.
				foreach (var createOrderAnswer in createOrderAnswers)
				{
					yield return new XElement("left",
						new XElement("f1", createOrderAnswer.ProductName));
					yield return new XElement("np");
					yield return new XElement("line");// тонкая горизонтальная линия
					foreach (var item in createOrderAnswer.UseToggleCreateDigitalAnswer.CreateOrder.LineItems)
					{
						yield return new XElement("f1",
													 new XElement("pair",
																  new XAttribute("left", Language.Card),
																  new XAttribute("right", item.Card?.CardReference??"No card number")));
						yield return new XElement("pair",
													 new XAttribute("left", Language.CardPIN),
													 new XAttribute("right", item.Card?.Pin ?? ""));
						yield return new XElement("pair",
													 new XAttribute("left", Language.InitialBalance),
													 new XAttribute("right", decimal.Round(((decimal)(item.Card?.Balance ?? 0) / 100), 2, MidpointRounding.ToEven).ToString("F")));
						// With no card, the qrcode element is created with no content.
						yield return new XElement("qrcode", item.Card?.CardReference);
						yield return new XElement("np");
						yield return new XElement("line");// тонкая горизонтальная линия
						yield return new XElement("np");
					}
				}
			}
		}

		private static IEnumerable<XElement> AddOrderInfo(IOrder order)
		{
			yield return new XElement("pair",
												new XAttribute("left", Language.OrderNo),
												new XAttribute("right", order.Number));
			yield return new XElement("pair",
												new XAttribute("left", Language.Opened),
												new XAttribute("right", order.OpenTime.ToString()));
			// The closed time is the current local time when the element is built, not a time read
			// from the order.
			yield return new XElement("pair",
												new XAttribute("left", Language.Closed),
												new XAttribute("right", DateTime.Now.ToString()));
		}
		public static IEnumerable<XElement> PrintReplenishmentCard(List<CreateBalanceAjustmentAnswer> replenishment, IOrder order)
		{
			yield return new XElement("np");
			yield return new XElement("left",
										 AddOrderInfo(order));
			yield return new XElement("np");
			// A single failed answer suppresses printing of all cards and prints only the warning
			// block.
			if (replenishment.Any(rep => rep.Failed))
			{
				PluginContext.Log.Error("PrintReport.PrintReplenishmentCard :: Not printed, because .UseToggleCreateDigitalAnswer.CreateOrder.LineItems is null.");
				yield return new XElement("wrap",
											 new XElement("center",
												 new XElement("f1", Language.WARNINGONEORMORE)));
				yield return new XElement("wrap",
											 new XElement("center",
												 new XElement("f1", Language.WARNINGONEORMORECARDNOTREPLENISHEMENT)));
				yield return new XElement("wrap",
											 new XElement("center",
												 new XElement("f1", Language.PLEASECANCELTHISORDERANDTRYAGAIN)));
			}
			else
			{
				foreach (var repCard in replenishment)
				{
					yield return new XElement("f1",
												 new XElement("pair",
															  new XAttribute("left", Language.Card),
															  new XAttribute("right", repCard.CardReference)));
					yield return new XElement("pair",
												 new XAttribute("left", Language.InitialBalance),
												 new XAttribute("right", decimal.Round(((decimal)repCard.InitialBalance / 100), 2, MidpointRounding.ToEven).ToString("F")));
					// Cash added is Balance minus InitialBalance: 2500 and 1000 give 1500, printed
					// as 15.00.
					yield return new XElement("pair",
												 new XAttribute("left", Language.CashAdded),
												 new XAttribute("right", decimal.Round(((decimal)(repCard.Balance-repCard.InitialBalance) / 100), 2, MidpointRounding.ToEven).ToString("F")));
					yield return new XElement("np");
					yield return new XElement("f1", new XElement("pair",
													new XAttribute("left", Language.TotalBalance),
													new XAttribute("right", decimal.Round(((decimal)repCard.Balance / 100), 2, MidpointRounding.ToEven).ToString("F"))));
					yield return new XElement("np");
				}
			}
		}
	}
}
