/*
 * Sends marked-goods documents for three kinds of waybill: a write-off, a return to a supplier and
 * a shipment to a counterparty. Each method opens its own local session and checks the
 * marking-system identifiers it needs, throwing EndUserException before anything is sent if they
 * are missing. It then builds one document from the SgtinAction codes and passes it to UploadDoc.
 * After that it stamps the returned DocumentId on the actions it reported and commits. Because
 * Commit comes last, an exception at any earlier step disposes the session without saving the
 * Sended marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Documents;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Views.Waybills.UploadMarking;
using Common.NHibernate;
using Common.Tools;
using Newtonsoft.Json;


namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public partial class UploadMarkingBase : Caliburn.Micro.ViewAware
	{
		/// <summary>
		/// Builds a withdrawal document listing the Sgtin of every given action, with the write-off
		/// number and date.
		/// </summary>
		public async Task WriteoffUpload(IHsClient connect, WriteoffDoc writeoff, SgtinAction[] sgtinActions)
		{
			await using (var localSession = await Parent.Env.SessionAsync())
			{
				var subjectId = writeoff.Address.HonestSignId;
				if (string.IsNullOrEmpty(subjectId))
					throw new EndUserException($"Для адреса '{writeoff.AddressName}' не указан идентификатор в системе Честный знак, заполните его в ЛК.");
				var withdrawalType = WithdrawalType.Writeoff;
				var document = new _552_Withdrawal {
					SubjectId = subjectId,
					WithdrawalType = withdrawalType,
					OperationDate = SystemTime2.Now(),
					DocumentNumber = writeoff.NumberDoc,
					DocumentDate = writeoff.Date,
					Orders = new WithdrawalOrderDetail() {
						Items = sgtinActions.Select(x => new SgtinValue {
							Value = x.Sgtin
						}).ToArray()
					}
				};
				// The match is exact, leading space included; only this reason name switches to
				// the humanitarian-assistance type and adds Country "RU".
				if (writeoff.ReasonName == " Предоставление гуманитарной помощи") {
					document.WithdrawalType = WithdrawalType.WriteoffHumanitarianAssistance;
					document.Country = "RU";
				}
				var result = await UploadDoc(connect, localSession, new Document(document), writeoff);
				// Every action gets the same DocumentId returned by UploadDoc, whether or not its
				// Sgtin was empty.
				sgtinActions.Each(x => x.Sended(result.DocumentId));
				await localSession.Commit();
			}
		}
		
		//https://markirovka.crpt.ru/help#Oborot415MoveOrder
		public async Task ReturnUpload(IHsClient connect, ReturnDoc returnDoc, SgtinAction[] sgtinActions)
		{
			await using (var localSession = await Parent.Env.SessionAsync())
			{
				// An edited subject id wins over the address id. The ?? falls back only on null,
				// so an edited id that is empty is rejected by the check below.
				var subjectId = returnDoc.EditedSubjectId ?? returnDoc.Address.HonestSignId;
				if (string.IsNullOrEmpty(subjectId))
					throw new EndUserException($"Для адреса '{returnDoc.AddressName}' не указан идентификатор в системе Честный знак, заполните его в ЛК.");
				// Without an edited receiver, the ShipperId of the first line that has a Stock is
				// used. If no line has one, the result is null and the return is rejected.
				var receiverId = returnDoc.EditedReceiverId
					//пытаемся взять id поставщика из первой строки
					?? returnDoc.Lines.Where(x => x.Stock != null)?.Select(x => x.Stock)?.FirstOrDefault()?.ShipperId;
				if (string.IsNullOrEmpty(receiverId))
					throw new EndUserException($"Для поставщика '{returnDoc.SupplierName}' не удалось обнаружить идентификатор в системе Честный знак.");
				//417. "Ввод в оборот при перемещении" - Возврат поставщику по счету-фактуре в случае брака, Эти коды относятся к декларации с видом операции «ТУ-возврат».
				if (returnDoc.NumberShemaReturn == 417)
				{
					// An action with an Sgtin goes only to the sgtin list, even if it also has an
					// Sscc; an action with neither is left out.
					var sgtin = new List<string>();
					var sscc = new List<string>();
					sgtinActions.Each(x => {
						if (!string.IsNullOrEmpty(x.Sgtin))
							sgtin.Add(x.Sgtin);
						else if (!string.IsNullOrEmpty(x.Sscc))
							sscc.Add(x.Sscc);
					});
					var document = new _417_MoveDefective()
					{
						SubjectId = subjectId,
						ReceiverId = receiverId,
						OperationDate = SystemTime2.Now(),
						DocumentNumber = returnDoc.NumberDoc,
						DocumentDate = returnDoc.Date,
						SgtinSscc = new SgtinSsccDetail()
						{
							Sgtin = sgtin.ToArray(),
							Sscc = sscc.ToArray()
						}
					};

					var result = await UploadDoc(connect, localSession, new Document(document), returnDoc, receiverId);
					// Only actions with an Sgtin are marked sent; actions reported by Sscc alone
					// stay unmarked.
					sgtinActions.Each(x => {
						if (!string.IsNullOrEmpty(x.Sgtin))
							x.Sended(result.DocumentId);
					});
				}
				//415. "Ввод в оборот при перемещении. Возврат" - Возврат товаров без импорта, например, по УПД или акту
				else if (returnDoc.NumberShemaReturn == 415)
				{
					// Scheme 415 carries only Sgtin codes; Sscc-only actions are neither sent nor
					// marked.
					var orders = new List<OrderDetail>();
					sgtinActions.Each(
						x => {
							if (!string.IsNullOrEmpty(x.Sgtin))
							{
								orders.Add(new OrderDetail() {
									SgtinId = x.Sgtin
								});
							}
						}
					);
					var document = new _415_MoveOrder() {
						SubjectId = subjectId,
						ReceiverId = receiverId,
						OperationDate = SystemTime2.Now(),
						DocumentNumber = returnDoc.NumberDoc,
						DocumentDate = returnDoc.Date,
						TurnoverType = TurnoverType.Return,
						FundsType = FundsType.Own,
						ContractType = ContractType.Sale,
						Orders = new ShipmentOrder
						{
							Items = orders.ToArray()
						}
					};
					var result = await UploadDoc(connect, localSession, new Document(document), returnDoc, receiverId);
					sgtinActions.Each(x => {
						if (!string.IsNullOrEmpty(x.Sgtin))
							x.Sended(result.DocumentId);
					});
				}
				//391. "Ввод в оборот. Возврата из розничной сети" - Возврат из розничной сети по товарной накладной (ТОРГ-12)
				//https://markirovka.crpt.ru/help#Oborot391ReturnToCirculation
				else if (returnDoc.NumberShemaReturn == 391)
				{
					var sgtins = new List<string>();
					sgtinActions.Each(x => {
						if (!string.IsNullOrEmpty(x.Sgtin))
							sgtins.Add(x.Sgtin);
					});
					// This document has no receiver, number or date; the receiver id checked above
					// is still passed to UploadDoc below.
					var document = new _391_ReturnToCirculation()
					{
						SubjectId = subjectId,
						OperationDate = SystemTime2.Now(),
						WithdrawalReason = 9,
						ReasonReturn = 2,
						Sgtins = new SgtinDetail()
						{
							Sgtin = sgtins.ToArray()
						}
					};

					var result = await UploadDoc(connect, localSession, new Document(document), returnDoc, receiverId);
					sgtinActions.Each(x => {
						if (!string.IsNullOrEmpty(x.Sgtin))
							x.Sended(result.DocumentId);
					});
				}
				
				// For any scheme number other than 417, 415 or 391, nothing is uploaded or marked,
				// but the session is still committed.
				await localSession.Commit();
			}
		}

		public async Task ShippingUpload(IHsClient connect, ShippingDoc shippingDoc, SgtinAction[] sgtinActions)
		{
			await using (var localSession = await Parent.Env.SessionAsync())
			{
				var subjectId = shippingDoc.Address.HonestSignId;
				if (string.IsNullOrEmpty(subjectId))
					throw new EndUserException($"Для адреса '{shippingDoc.Address?.Name}' не указан идентификатор в системе Честный знак, заполните его в ЛК.");

				var shipTo = shippingDoc.ShipTo;
				// A counterparty must have a ShipperId or the write-off flag; otherwise the
				// shipment is refused.
				if (string.IsNullOrEmpty(shipTo.ShipperId)
					&& !shipTo.WriteoffSgtin)
				{
					throw new EndUserException($"Для контрагента '{shippingDoc.ShipTo.Name}' " +
						"не указан идентификатор в системе Честный знак" +
						" или не установлен признак 'Передавать товар контрагенту с выводом КИЗ (кодов маркировки) из оборота'.\r\n" +
					"Пожалуйста заполните необходимые данные в справочнике Контрагентов");
				}
				if (shipTo.WriteoffSgtin)
				{
					// ValidInnAndKpp is called only for counterparties that take goods with codes
					// taken out of circulation.
					shipTo.ValidInnAndKpp();
				}
				var orderDetails = new List<OrderDetail>();
				// The first waybill setting bound to the sender's address decides whether VAT
				// amounts are computed.
				var settings = Parent.Settings.Value.Waybills.FirstOrDefault(x => x.BelongsToAddress.Id == shippingDoc.Address.Id);
				if (settings == null)
					throw new EndUserException($"По адресу отправителя '{shippingDoc.Address?.Name}' не удалось получить настройки НДС.");
				var isNds = settings.Taxation == Taxation.Nds;

				var receiverInfo = new ReceiverInfo();
				//Если контрагент не выводит КИЗ, то передаем ShipperId, если выводит КИЗ, то передаем его инн и кпп
				if (!shipTo.WriteoffSgtin 
					&& !string.IsNullOrEmpty(shippingDoc.ShipTo.ShipperId))
				{
					// Given the check above, this branch runs exactly when the write-off flag is
					// off.
					receiverInfo.ReceiverId = shippingDoc.ShipTo.ShipperId;
				}
				else
				{
					// Flagged counterparties are identified by INN: individuals by INN alone,
					// others by INN and KPP.
					receiverInfo.Info = new ReceiverInn();
					if (shipTo.IsIndividualPerson)
						receiverInfo.Info.Inn = new FlInn
						{
							Inn = shipTo.Inn
						};
					else
						receiverInfo.Info.Inn = new UlInn
						{
							Inn = shipTo.Inn,
							Kpp = shipTo.Kpp
						};
				}
				sgtinActions.Each(
					x => {
						var value = 100;
						// First throws if no line of the shipping document has the action's
						// DocLineId. A missing RetailCost gives a cost of 0.
						var line = shippingDoc.Lines.First(l => l.Id == x.DocLineId);
						//от сервера поступают суммы всегда в рублях
						//т.е. TaxPerUnit всегда в рублях
						//указание цены без НДС и сумма НДС(не ставка!) обязательны
						var cost = line.RetailCost ?? 0;
						decimal vatCost = 0.0M;
						if (isNds)
						{
							// With no stored Nds, the rate is derived as TaxPerUnit /
							// SupplierCostWithoutNds * 100 and rounded with Round(0); for example,
							// 20 / 100 * 100 gives 20. The VAT amount is the supplier's tax plus
							// the VAT contained in the markup. For example, TaxPerUnit 20,
							// SupplierCost 120, cost 150 and rate 20 give 20 + 30 * 20 / 120 =
							// 25.00. If the rate stays null, Vat stays 0.
							var ndsValue = line.Nds ?? (line.TaxPerUnit / line.SupplierCostWithoutNds * value).Round(0);
							if (ndsValue != null)
								vatCost = Math.Round(line.TaxPerUnit.Value + (cost - line.SupplierCost.Value)
									* ndsValue.Value / (100 + ndsValue.Value), 2);
						}
						orderDetails.Add(new OrderDetail
						{
							Cost = cost,
							Vat = vatCost,
							SgtinId = x.Sgtin
						});
					}
				);
				
				BaseDocument document = null;
				// Flagged counterparties get a 441 document addressed by INN. All others get a 415
				// sale addressed by ShipperId.
				if (shippingDoc.ShipTo.WriteoffSgtin)
				{
					document = new _441_MoveUnregisteredOrder
					{
						SubjectId = subjectId,
						Receiver = receiverInfo,
						OperationDate = SystemTime2.Now(),
						DocumentNumber = shippingDoc.ExternalNumberdoc,
						DocumentDate = shippingDoc.Date,
						ContractType = ContractType.Sale,
						Orders = new ShipmentOrder
						{
							Items = orderDetails.ToArray()
						}
					};
				}
				else
				{
					document = new _415_MoveOrder
					{
						SubjectId = subjectId,
						ReceiverId = shippingDoc.ShipTo.ShipperId,
						OperationDate = SystemTime2.Now(),
						DocumentNumber = shippingDoc.ExternalNumberdoc,
						DocumentDate = shippingDoc.Date,
						TurnoverType = TurnoverType.Sale,
						FundsType = FundsType.Own,
						ContractType = ContractType.Sale,
						Orders = new ShipmentOrder
						{
							Items = orderDetails.ToArray()
						}
					};
				}
				// ShipperId is passed here even for the 441 case, where it may be empty. Every
				// action is then marked with the returned DocumentId.
				var result = await UploadDoc(connect, localSession, new Document(document), shippingDoc, shippingDoc.ShipTo.ShipperId);
				sgtinActions.Each(x => x.Sended(result.DocumentId));
				await localSession.Commit();
			}
		}
	}
}
