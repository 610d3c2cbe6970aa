/*
 * Builds Honest Sign documents for a supplier waybill or an internal displacement, sends them,
 * then confirms the affected SGTIN actions and commits. WaybillUpload splits the actions by
 * direction and picks among _702_Posting, _416_RecipientReceived and _701_Accept requests, or
 * builds only a _702_Posting when isSend702 is set. DisplacementUpload builds one _431_MovePlace.
 * Both open their own session from Parent.Env, send each request through UploadDoc, record the
 * returned DocumentId on the actions, call SgtinAction.ConfirmSgtins and commit only after every
 * upload has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.ViewModels.Offers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Caliburn.Micro;
using Common.Tools;
using Common.NHibernate;
using NHibernate.Linq;
using NHibernate.Util;
using ReactiveUI;
using Action = System.Action;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public partial class UploadMarkingBase : ViewAware
	{
		/// <summary>
		/// The sender id and shipper id are checked before any request is built, so a missing id
		/// throws EndUserException before anything is uploaded.
		/// </summary>
		public async Task WaybillUpload(IHsClient connect, Waybill waybill, SgtinAction[] sgtinActions,bool isSend702 = false)
		{
			// The session is disposed when the method exits; an exception before Commit at the end
			// means Commit is never called.
			await using var session = await Parent.Env.SessionAsync(CancellationToken.None);
			var senderId = waybill.Address.HonestSignId;
			if(string.IsNullOrEmpty(senderId))
				throw new EndUserException(
					$"Для адреса '{waybill.Address.NameExt}' не указан идентификатор в ИС Честный знак, заполните его в ЛК.");
			// Forward and reverse items are split once here and reused by the 416 and 701 branches
			// below.
			var itemsForward = sgtinActions.Where(x => x.IsForwardWaybill).ToList();
			var itemsReverse = sgtinActions.Where(x => !x.IsForwardWaybill).ToList();
			// Only the first line with a non-null ShipperId counts, so a waybill with several
			// shippers is sent under the first one found.
			var shipperId = waybill.Lines.FirstOrDefault(x => x.ShipperId != null)?.ShipperId;
			if(shipperId == null)
				throw new EndUserException(
					$"Для документа '{waybill.DisplayedText}' не указан идентификатор поставщика в ИС Честный знак.");
			
			if (!isSend702)
			{
				// If even one action still has DateRefused equal to DateTime.MinValue, this 702
				// path runs and the 416 branch is skipped for the whole call, even for reverse
				// items that have a refusal date.
				if (sgtinActions.Any(x => x.DateRefused == DateTime.MinValue))
				{
					string inn;
					string kpp;
					// An explicit UserSupplierId takes the INN/KPP from the Company table;
					// otherwise the Seller is preferred over the Supplier, field by field.
					if (waybill.UserSupplierId.HasValue) {
						var company = await session.Query<Company>().FirstOrDefault(x => x.Id == waybill.UserSupplierId);
						inn = company?.Inn;
						kpp = company?.Kpp;
						if (string.IsNullOrEmpty(inn))
							throw new EndUserException(
								$"702 схема не может быть сформирована, так как в справочнике компаний для '{company?.Name}' не заполнено поле ИНН");
					}
					else {
						inn = waybill.Seller?.Inn ?? waybill.Supplier?.Inn;
						kpp = waybill.Seller?.Kpp ?? waybill.Supplier?.Kpp;
						if (string.IsNullOrEmpty(inn))
							throw new EndUserException(
								$"702 схема не может быть сформирована, так как поставщик '{waybill.SupplierName}' не указал в накладной ИНН и КПП");
					}

					var orders702 = new List<OrderDetail>();
					sgtinActions.Where(x => x.DateRefused == DateTime.MinValue).Each(x => {
						// First throws InvalidOperationException if no waybill line has this
						// DocLineId.
						var line = waybill.Lines.First(l => l.Id == x.DocLineId);
						// VAT is TaxPerUnit only when Nds is set. For example, Nds set with
						// TaxPerUnit null gives 0, and SupplierCost null gives Cost 0.
						orders702.Add(new OrderDetail {
							Cost = line.SupplierCost ?? 0,
							Vat = line.Nds != null ? (line.TaxPerUnit ?? 0) : 0,
							SgtinId = x.Sgtin
						});
					});

					var request702 = new _702_Posting {
						ReceiveType = ReceiveType.ReSort,
						SubjectId = senderId,
						ShipperInfo = new ShipperInfo {
							Inn = inn,
							Kpp = string.IsNullOrEmpty(kpp) ? null : kpp
						},
						OperationDate = SystemTime2.Now(),
						DocumentNumber = waybill.ProviderDocumentId,
						DocumentDate = waybill.DocumentDate,
						ContractType = ContractType.Sale,
						FundsType = FundsType.Own,
						Orders = new ReceiveOrder {
							Items = orders702.ToArray()
						}
					};
					// Only these two outcomes come back from UploadDoc here: a DocumentId, which
					// is copied into Request702Id and passed to Sended for exactly the actions
					// included in the request.
					var result = await UploadDoc(connect, session, new Document(request702), waybill, shipperId);
					sgtinActions.Where(x => x.DateRefused == DateTime.MinValue).Each(x => {
						x.Request702Id = result.DocumentId;
						x.Sended(result.DocumentId);
					});
				}
				else if (itemsReverse.Any())
				{
					var orders = new List<OrderDetail>();
					itemsReverse.Each(x => {
						// SSCC items use FirstOrDefault, so a missing line yields Cost 0 and Vat 0
						// instead of an exception; SGTIN items use First and throw.
						if (x.IsSscc) {
							var line = waybill.Lines.FirstOrDefault(l => l.Id == x.DocLineId);
							orders.Add(new OrderDetail {
								Cost = line?.SupplierCost ?? 0,
								Vat = line?.Nds != null ? (line?.TaxPerUnit ?? 0) : 0,
								SsccDetail = new SsccDetail {
									Sscc = x.Sscc
								}
							});
						}
						else {
							var line = waybill.Lines.First(l => l.Id == x.DocLineId);
							orders.Add(new OrderDetail {
								Cost = line.SupplierCost ?? 0,
								Vat = line.Nds != null ? (line.TaxPerUnit ?? 0) : 0,
								SgtinId = x.Sgtin
							});
						}
					});

					// Unlike the 702 request, this one sends the shipper as ShipperId rather than
					// as INN/KPP.
					var request416 = new _416_RecipientReceived {
						ReceiveType = ReceiveType.Receipt,
						SubjectId = senderId,
						ShipperId = shipperId,
						OperationDate = SystemTime2.Now(),
						DocumentNumber = waybill.ProviderDocumentId,
						DocumentDate = waybill.DocumentDate,
						ContractType = ContractType.Sale,
						FundsType = FundsType.Own,
						Orders = new ReceiveOrder {
							Items = orders.ToArray()
						}
					};
					var result = await UploadDoc(connect, session, new Document(request416), waybill, shipperId);
					itemsReverse.Each(x => {
						x.Sended(result.DocumentId);
					});
				}

				// Forward items are sent independently of the 702/416 choice above, so one call
				// can upload two documents.
				if (itemsForward.Any())
				{
					var request701 = new _701_Accept {
						SubjectId = senderId,
						CounterPartyId = shipperId,
						OperationDate = SystemTime2.Now(),
						Orders = new OrderDetails {
							Items = itemsForward
								.Select(x => {
									// Here the test is IsSgtin, so any action that is not an SGTIN
									// is sent as an SSCC value.
									if(!x.IsSgtin) {
										return (SsccOrSgtin) new SsccValue {
											Value = x.Sscc
										};
									}
									else {
										return new SgtinValue {
											Value = x.Sgtin
										};
									}
								})
								.ToArray()
						}
					};
					// UploadDoc is called without shipperId for the 701 request, unlike the 702
					// and 416 uploads above.
					var result = await UploadDoc(connect, session, new Document(request701), waybill);
					itemsForward.Each(x => {
						x.Sended(result.DocumentId);
					});
				}
			}
			else if (isSend702)
			{
				// Same INN/KPP resolution as in the non-forced 702 path, applied here to all
				// actions regardless of DateRefused or direction.
				string inn;
				string kpp;
				if (waybill.UserSupplierId.HasValue) {
					var company = await session.Query<Company>().FirstOrDefault(x => x.Id == waybill.UserSupplierId);
					inn = company?.Inn;
					kpp = company?.Kpp;
					if (string.IsNullOrEmpty(inn))
						throw new EndUserException(
							$"702 схема не может быть сформирована, так как в справочнике компаний для '{company?.Name}' не заполнено поле ИНН");
				}
				else {
					inn = waybill.Seller?.Inn ?? waybill.Supplier?.Inn;
					kpp = waybill.Seller?.Kpp ?? waybill.Supplier?.Kpp;
					if (string.IsNullOrEmpty(inn))
						throw new EndUserException(
							$"702 схема не может быть сформирована, так как поставщик '{waybill.SupplierName}' не указал в накладной ИНН и КПП");
				}

				var orders702 = new List<OrderDetail>();
				// Every action goes into this request, forward and reverse alike, with the same
				// SSCC/SGTIN split and cost rules as the 416 branch.
				sgtinActions.Each(x => {
						if (x.IsSscc) {
							var line = waybill.Lines.FirstOrDefault(l => l.Id == x.DocLineId);
							orders702.Add(new OrderDetail {
								Cost = line?.SupplierCost ?? 0,
								Vat = line?.Nds != null ? (line?.TaxPerUnit ?? 0) : 0,
								SsccDetail = new SsccDetail {
									Sscc = x.Sscc
								}
							});
						}
						else {
							var line = waybill.Lines.First(l => l.Id == x.DocLineId);
							orders702.Add(new OrderDetail {
								Cost = line.SupplierCost ?? 0,
								Vat = line.Nds != null ? (line.TaxPerUnit ?? 0) : 0,
								SgtinId = x.Sgtin
							});
						}
					});
				var request702 = new _702_Posting {
					SubjectId = senderId,
					ShipperInfo = new ShipperInfo {
						Inn = inn,
						Kpp = string.IsNullOrEmpty(kpp) ? null : kpp
					},
					OperationDate = SystemTime2.Now(),
					DocumentNumber = waybill.ProviderDocumentId,
					DocumentDate = waybill.DocumentDate,
					ContractType = ContractType.Sale,
					FundsType = FundsType.Own,
					Orders = new ReceiveOrder {
						Items = orders702.ToArray()
					}
				};
				// In this branch only Request702Id is stored; Sended is not called.
				var result702 = await UploadDoc(connect, session, new Document(request702), waybill);
				sgtinActions.Each(x => {
					x.Request702Id = result702.DocumentId;
				});
			}
			// Only SGTIN actions are confirmed for a waybill; SSCC actions are left out.
			await SgtinAction.ConfirmSgtins(
				session,
				sgtinActions.Where(i => i.IsSgtin).ToList());
			// Commit comes last, so the state set by Sended and ConfirmSgtins is persisted only
			// after every upload in this call has returned.
			await session.Commit();
		}

		/// <summary>
		/// Both source and destination addresses need an Honest Sign id; each missing one throws
		/// EndUserException with the matching address name.
		/// </summary>
		public async Task DisplacementUpload(IHsClient connect, DisplacementDoc displacement, SgtinAction[] sgtinActions)
		{
			await using var session = await Parent.Env.SessionAsync(CancellationToken.None);
			
			var senderId = displacement.Address.HonestSignId;
			var receiverId = displacement.DstAddress.HonestSignId;
			if (string.IsNullOrEmpty(senderId)) {
				throw new EndUserException($"Для адреса '{displacement.SrcAddressName}' не указан идентификатор в системе Честный знак, заполните его в ЛК.");
			}

			if (string.IsNullOrEmpty(receiverId)) {
				throw new EndUserException($"Для адреса '{displacement.DstAddressName}' не указан идентификатор в системе Честный знак, заполните его в ЛК.");
			}

			// The displacement's own NumberDoc and Date are used as the document number and date.
			var request431 = new _431_MovePlace {
				SubjectId = senderId,
				ReceiverId = receiverId,
				OperationDate = SystemTime2.Now(),
				DocumentNumber = displacement.NumberDoc,
				DocumentDate = displacement.Date,
                Orders = new MoveOrderDetail {
                    Items = sgtinActions.Select(x => {
                        // SSCC packages are sent as SSCC values, everything else as an SGTIN.
                        if (x.IsSscc) {
                            return (SsccOrSgtin) new SsccValue {
                                Value = x.Sscc
                            };
                        }
                        return new SgtinValue {
                            Value = x.Sgtin
                        };
                    }).ToArray()
                }
			};
			// receiverId is passed as the extra argument, where the waybill uploads pass
			// shipperId.
			var result = await UploadDoc(connect, session, new Document(request431), displacement, receiverId);
            sgtinActions.Each(x => {
                x.Sended(result.DocumentId);
            });

			// Unlike WaybillUpload, all actions are confirmed here, SSCC ones included.
			await SgtinAction.ConfirmSgtins(
				session,
				sgtinActions.ToList());
			// Committing after ConfirmSgtins saves the Sended marks and confirmations together in
			// this one session.
			await session.Commit();
		}
	}
}
