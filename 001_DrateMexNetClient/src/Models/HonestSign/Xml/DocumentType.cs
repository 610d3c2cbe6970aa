/*
 * Lists the document types that the descriptions tie to ИС МДЛП. Each member links one numeric
 * code to Russian display text and to its XML text. The integer value, the XmlEnum string and the
 * number at the start of each Description are kept equal. That way a code read from XML, parsed
 * from a string or cast from an int lands on the same member. Names start with an underscore and
 * the code because a C# identifier cannot begin with a digit. Declaration order carries no
 * meaning, since every value is explicit.
 */
#pragma warning disable 1591

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <summary>
    /// The enum is backed by int, and its largest value, 20521, is well within range.
    /// Enum.GetValues returns members sorted by value, so 200 comes before 415 there even though
    /// 416 is declared first. XmlSerializer throws when it reads a code that is not listed here,
    /// such as "999", so each new code needs a member of its own.
    /// </summary>
    public enum DocumentType {
        
        /// <summary>
        /// This is the default value. A field never assigned, or default(DocumentType), equals
        /// _0_Unknown and is written as "0" instead of failing.
        /// </summary>
        [Description("0 - Тип не определен")]
        [XmlEnum("0")]
        _0_Unknown = 0,
        
        /// <summary>
        /// 416 records receipt at the recipient's warehouse. 415 is the matching shipment, and 602
        /// is the notice to the sender that the descriptions pair with it.
        /// </summary>
        [Description("416 - Регистрация в ИС МДЛП сведений о приемке лекарственных препаратов на склад получателя")]
        [XmlEnum("416")]
        _416_RecipientReceived = 416,
        
        /// <summary>
        /// 431 covers moves between one holder's own business addresses. 470 further down is the
        /// same move under state drug provision, so the kind of contract decides which code
        /// applies.
        /// </summary>
        [Description("431 - Регистрация в ИС МДЛП сведений о перемещении лекарственных препаратов между различными адресами осуществления деятельности")]
        [XmlEnum("431")]
        _431_MovePlace = 431,
        
        /// <summary>
        /// Enum.Parse of the string "415" gives this member, because a numeric string is read as
        /// the underlying value and 415 is defined.
        /// </summary>
        [Description("415 - Регистрация в ИС МДЛП сведений об отгрузке лекарственных препаратов со склада отправителя")]
        [XmlEnum("415")]
        _415_MoveOrder = 415,
        
        /// <summary>
        /// XmlSerializer maps "417" to and from this member. _417_Return below has the same value
        /// but is left out of the serializer's enum mapping.
        /// </summary>
        [Description("417 - Регистрация в ИС МДЛП ссведений о возврате приостановленных лекарственных препаратов")]
        [XmlEnum("417")]
        _417_MoveDefective = 417,
        
        /// <summary>
        /// 441 ships to an unregistered participant. When that participant registers and takes the
        /// goods in, 442 records the receipt and 611 notifies the sender.
        /// </summary>
        [Description("441 - Регистрация в ИС МДЛП сведений об отгрузке лекарственных препаратов незарегистрированному участнику")]
        [XmlEnum("441")]
        _441_MoveUnregisteredOrder = 441,
        
        /// <summary>
        /// 541 records handing goods over for destruction, and 542 records the destruction itself.
        /// </summary>
        [Description("541 - Регистрация в ИС МДЛП сведений о передаче лекарственных препаратов на уничтожение")]
        [XmlEnum("541")]
        _541_MoveToDestruction = 541,
        
        /// <summary>
        /// 552 covers withdrawal for various reasons. 10552 near the end is the variant whose data
        /// comes from СКЗКМ.
        /// </summary>
        [Description("552 - Регистрация в ИС МДЛП сведений о выводе из оборота лекарственных препаратов по различным причинам")]
        [XmlEnum("552")]
        _552_Withdrawal = 552,
        
        /// <summary>
        /// 701 confirms, or accepts, data, and 607 is its notification. 702 and 703 are the
        /// domestic and import postings, notified by 627 and 628.
        /// </summary>
        [Description("701 - Регистрация в ИС МДЛП подтверждения (акцептования) сведений")]
        [XmlEnum("701")]
        _701_Accept = 701,
        
        [Description("702 - Регистрация в ИС МДЛП сведений об оприходовании")]
        [XmlEnum("702")]
        _702_Posting = 702,
        
        /// <summary>
        /// 912 breaks up a tertiary (transport) package. 911, 913, 914, 915 and 916 are the other
        /// aggregation operations on such packages.
        /// </summary>
        [Description("912 - Регистрация в ИС МДЛП сведений о расформировании третичной (заводской, транспортной) упаковки лекарственных препаратов")]
        [XmlEnum("912")]
        _912_SsccUnpack = 912,
        
        /// <summary>
        /// Codes from 601 to 628 are notifications rather than registrations. Their descriptions
        /// begin with "Уведомление" where the others begin with "Регистрация".
        /// </summary>
        [Description("601 - Уведомление получателя об отгрузке лекарственных препаратов со склада отправителя")]
        [XmlEnum("601")]
        _601_MoveOrderNotification = 601,

        [Description("605 - Уведомление получателя об отзыве отправителем переданных лекарственных препаратов")]
        [XmlEnum("605")]
        _605_NotifyRefusalSender = 605,
        
        [Description("607 - Уведомление о подтверждении (акцептовании) сведений")]
        [XmlEnum("607")]
        _607_NotifyAccept = 607,
        
        /// <summary>
        /// 200 and 201 are result documents about recording data, not operations. The second one
        /// refers to recording changes.
        /// </summary>
        [Description("200 - Результат фиксации сведений в ИС МДЛП")]
        [XmlEnum("200")]
        _200_Result = 200,
        
        [Description("201 - Результат фиксации сведений о внесении изменений в ИС МДЛП")]
        [XmlEnum("201")]
        _201_ResultService = 201,
        
        /// <summary>
        /// 210 asks about a single SGTIN or SSCC number, and 211 carries the answer. 220 and 221
        /// form the same request and result pair for the SSCC nesting hierarchy.
        /// </summary>
        [Description("210 - Запрос информации по номеру SGTIN/SSCC")]
        [XmlEnum("210")]
        _210_QuerySgtinInfo = 210,
        
        [Description("211 - Результат обработки сведений по номеру SGTIN/SSCC")]
        [XmlEnum("211")]
        _211_ResultSgtinInfo = 211,
        
        [Description("212 - Изменение списка доверенных контрагентов")]
        [XmlEnum("212")]
        _212_EditCounterpartyList = 212,
        
        /// <summary>
        /// One code, 213, covers both booking and cancelling the booking of transport package
        /// numbers. The direction is not part of the value.
        /// </summary>
        [Description("213 - Бронирование(отмена бронирования) номеров транспортной упаковки")]
        [XmlEnum("213")]
        _213_BookingSSCC = 213,
        
        [Description("220 - Запрос информации об иерархии вложенности SSCC")]
        [XmlEnum("220")]
        _220_QuerySsccHierarchyInfo = 220,
        
        [Description("221 - Результат запроса информации об иерархии вложенности SSCC")]
        [XmlEnum("221")]
        _221_ResultSsccHierarchyInfo = 221,
        
        /// <summary>
        /// 250 cancels the sender's own earlier operation. 251 recalls goods already passed to a
        /// recipient, and 252 is the recipient's refusal; 605 and 606 notify the other party of
        /// these.
        /// </summary>
        [Description("250 - Регистрация в ИС МДЛП сведений об отмене ранее зарегистрированной собственной операции")]
        [XmlEnum("250")]
        _250_RecallOperation = 250,
        
        [Description("251 - Регистрация в ИС МДЛП сведений об отзыве отправителем переданных получателю лекарственных препаратов")]
        [XmlEnum("251")]
        _251_SenderRecall = 251,
        
        [Description("252 - Регистрация в ИС МДЛП сведений об отказе получателя от приемки лекарственных препаратов")]
        [XmlEnum("252")]
        _252_RefusalReceiver = 252,
        
        /// <summary>
        /// 253 corrects details sent earlier, and 623 is its notification.
        /// </summary>
        [Description("253 - Регистрация в ИС МДЛП сведений о корректировке ранее направленных реквизитов")]
        [XmlEnum("253")]
        _253_DetailsCorrection = 253,
        
        /// <summary>
        /// Per their descriptions, 300 and 336 are filed by the holder of the РУ or its
        /// representative. 620 tells the importer about 336.
        /// </summary>
        [Description("300 - Регистрация держателем РУ (или его представительством) сведений о передаче кодов маркировки таможенному складу")]
        [XmlEnum("300")]
        _300_TransferCodeToCustom = 300,
        
        /// <summary>
        /// 311 to 315 cover production: final packing, control samples, release of finished goods,
        /// shipment for release, and return to a contract manufacturer. 618 and 622 notify about
        /// 314 and 315.
        /// </summary>
        [Description("311 - Регистрация в ИС МДЛП сведений о завершении этапа окончательной упаковки")]
        [XmlEnum("311")]
        _311_RegisterAndPacking = 311,
        
        [Description("312 - Регистрация в ИС МДЛП сведений об отборе образцов лекарственных препаратов")]
        [XmlEnum("312")]
        _312_RegisterControlSamples = 312,
        
        [Description("313 - Регистрация в ИС МДЛП сведений о выпуске готовой продукции")]
        [XmlEnum("313")]
        _313_RegisterProductEmission = 313,
        
        [Description("314 - Регистрация в ИС МДЛП сведений об отгрузке лекарственных препаратов для выпуска готовой продукции")]
        [XmlEnum("314")]
        _314_MoveToRelease = 314,
        
        [Description("315 - Регистрация в ИС МДЛП сведений о возврате лекарственных препаратов контрактному производителю")]
        [XmlEnum("315")]
        _315_ReturnContractProduction = 315,
        
        /// <summary>
        /// 321 to 337 cover goods produced abroad, their import, moves between customs zones and
        /// customs results. 613 and 614 notify about 331 and 332.
        /// </summary>
        [Description("321 - Регистрация в ИС МДЛП сведений о выпуске готовой продукции за пределами территории Российской Федерации")]
        [XmlEnum("321")]
        _321_ForeignProductEmission = 321,
        
        [Description("331 - Регистрация в ИС МДЛП сведений об отгрузке лекарственных препаратов в Российскую Федерацию")]
        [XmlEnum("331")]
        _331_ForeignShipment = 331,
        
        [Description("332 - Регистрация в ИС МДЛП сведений о ввозе лекарственных препаратов в Российскую Федерацию")]
        [XmlEnum("332")]
        _332_ImportShipment = 332,
        
        /// <summary>
        /// 333 is the import case without an importer, in contrast to 332.
        /// </summary>
        [Description("333 - Регистрация в ИС МДЛП сведений о ввозе лекарственных препаратов в Российскую Федерацию без импортера")]
        [XmlEnum("333")]
        _333_ImportShipmentNoOwner = 333,
        
        [Description("334 - Регистрация в ИС МДЛП сведений о перемещении лекарственных препаратов между зонами таможенного контроля")]
        [XmlEnum("334")]
        _334_MoveInCustoms = 334,
        
        [Description("335 - Регистрация в ИС МДЛП сведений о результатах таможенного оформления")]
        [XmlEnum("335")]
        _335_CustomsFinished = 335,
        
        [Description("336 - Регистрация держателем РУ (или его представительством) сведений об условиях ввоза в Российскую Федерацию ЛП, маркированных на таможенном складе")]
        [XmlEnum("336")]
        _336_ImportInfo = 336,
        
        [Description("337 - (Регистрация в ИС МДЛП сведений о логическом возврате лекарственных препаратов, ранее ввезенных в Российскую Федерацию")]
        [XmlEnum("337")]
        _337_ReturnImport = 337,
        
        [Description("341 - Регистрация в ИС МДЛП сведений о приемке лекарственных препаратов на склад импортера")]
        [XmlEnum("341")]
        _341_ReceivedImporter = 341,
        
        [Description("342 - Регистрации в ИС МДЛП сведений о вводе ЛП в оборот на территории РФ")]
        [XmlEnum("342")]
        _342_ReleaseInCirculation = 342,
        
        /// <summary>
        /// 351 changes the owner of goods, and 609 notifies the new owner.
        /// </summary>
        [Description("351 - Регистрация в ИС МДЛП сведений о смене собственника лекарственных препаратов")]
        [XmlEnum("351")]
        _351_ChangeOwner = 351,
        
        /// <summary>
        /// 360 to 363 cover goods arriving from EAEU countries. 615 and 616 notify about 361 and
        /// 362.
        /// </summary>
        [Description("360 - Регистрация в ИС МДЛП сведений о ввозе собственных лекарственных препаратов в Российскую Федерацию и стран ЕАЭС")]
        [XmlEnum("360")]
        _360_EeuOwner = 360,
        
        [Description("361 - Регистрация в ИС МДЛП сведений об отгрузке лекарственных препаратов в Российскую Федерацию из стран ЕАЭС")]
        [XmlEnum("361")]
        _361_EeuShipment = 361,
        
        [Description("362 - Регистрация в ИС МДЛП сведений о ввозе из ЕАЭС и приемке лекарственных препаратов на склад покупателя")]
        [XmlEnum("362")]
        _362_EeuReceivedImporter = 362,
        
        [Description("363 - Регистрация в ИС МДЛП сведений о вводе лекарственных препаратов в оборот на территории Российской Федерации")]
        [XmlEnum("363")]
        _363_Register = 363,
        
        [Description("381 - Регистрация в ИС МДЛП сведений об отгрузке лекарственных препаратов собственнику")]
        [XmlEnum("381")]
        _381_ShippingToOwner = 381,
        
        [Description("391 - Регистрация в ИС МДЛП сведений о повторном вводе лекарственного препарата в оборот")]
        [XmlEnum("391")]
        _391_ReturnToCirculation = 391,
        
        /// <summary>
        /// This member has the same value as _417_MoveDefective, so both names are one value at
        /// runtime. Comparisons cannot tell them apart, and ToString or Enum.GetName may return
        /// either name. XmlIgnore leaves this member out of XmlSerializer's enum mapping, so "417"
        /// maps only to _417_MoveDefective.
        /// </summary>
        [Description("417 - Регистрация в ИС МДЛП сведений о возврате приостановленных лекарственных препаратов")]
        [XmlEnum("417")]
        [XmlIgnore]
        _417_Return = 417,
        
        [Description("442 - Регистрация в ИС МДЛП сведений о приемке на склад лекарственных препаратов, ранее отгруженных на незарегистрированное место деятельности")]
        [XmlEnum("442")]
        _442_ReturnFromUnregister = 442,
        
        /// <summary>
        /// 461 moves goods out of the Russian Federation to an EAEU member state, the opposite
        /// direction of 360 to 362.
        /// </summary>
        [Description("461 - Регистрация в ИС МДЛП сведений о вывозе лекарственных препаратов с территории Российской Федерации на территорию государства-члена ЕАЭС")]
        [XmlEnum("461")]
        _461_MoveToEEU = 461,
        
        [Description("470 - Регистрация в ИС МДЛП сведений о перемещении лекарственных препаратов между различными адресами осуществления деятельности в рамках государственного лекарственного обеспечения")]
        [XmlEnum("470")]
        _470_MoveStateDispatch = 470,
        
        /// <summary>
        /// 471 changes the owner under state drug provision, and 612 is its notification.
        /// </summary>
        [Description("471 - Регистрация в ИС МДЛП сведений о смене владельца лекарственных препаратов в рамках государственного лекарственного обеспечения")]
        [XmlEnum("471")]
        _471_ChangeOwnerGov = 471,
        
        /// <summary>
        /// 472 and 473 are the agent-contract pair: shipment to the agent and the agent's
        /// acceptance. 619 and 624 notify about them.
        /// </summary>
        [Description("472 - Регистрация в ИС МДЛП сведений об отгрузке лекарственных препаратов со склада отправителя в рамках агентского договора")]
        [XmlEnum("472")]
        _472_ChangeOwnerAgent = 472,

        [Description("473 - Регистрация в ИС МДЛП сведений о приемке лекарственных препаратов агентом в рамках агентского договора)")]
        [XmlEnum("473")]
        _473_AcceptAgent = 473,
        
        /// <summary>
        /// One code, 481, covers both placing goods into arbitration and lifting it. 621 is its
        /// notification.
        /// </summary>
        [Description("481 - Регистрация в ИС МДЛП сведений о постановке в арбитраж/снятии арбитража")]
        [XmlEnum("481")]
        _481_Arbitration = 481,
        
        /// <summary>
        /// 511 to 531 cover retail sale, dispensing without a receipt, preferential prescriptions
        /// and issue for medical care. 10511, 10521, 10522 and 10531 are the variants sourced from
        /// ККТ or СКЗКМ.
        /// </summary>
        [Description("511 - Регистрация в ИС МДЛП сведений о продаже лекарственного препарата в рамках розничной торговли")]
        [XmlEnum("511")]
        _511_RetailSale = 511,
        
        [Description("512 - Регистрация в ИС МДЛП сведений об отпуске ЛП в аптеке по документам, отличным от кассового чека")]
        [XmlEnum("512")]
        _512_RetailSaleWithoutKKT = 512,
        
        [Description("521 - Регистрация в ИС МДЛП сведений об отпуске лекарственного препарата по льготному рецепту")]
        [XmlEnum("521")]
        _521_PrescriptionSale = 521,
        
        [Description("531 - Регистрация в ИС МДЛП сведений о выдаче лекарственного препарата для оказания медицинской помощи")]
        [XmlEnum("531")]
        _531_UsingHealthCare = 531,
        
        [Description("542 - Регистрация в ИС МДЛП сведений о факте уничтожения лекарственных препаратов")]
        [XmlEnum("542")]
        _542_Destruction = 542,
        
        [Description("602 - Уведомление отправителя о приемке лекарственных препаратов на склад получателя")]
        [XmlEnum("602")]
        _602_NotifyReceived = 602,
        
        [Description("603 - Уведомление собственника об отгрузке лекарственных препаратов")]
        [XmlEnum("603")]
        _603_NotifyMoveToOwner = 603,
        
        [Description("606 - Уведомление отправителя об отказе получателя от приемки лекарственных препаратов")]
        [XmlEnum("606")]
        _606_NotifyRefusalReceiver = 606,

        [Description("609 - Уведомление нового собственника о смене собственника лекарственных препаратов")]
        [XmlEnum("609")]
        _609_NotifyChangeOwner = 609,
        
        [Description("610 - Уведомление получателя о возврате приостановленных лекарственных препаратов")]
        [XmlEnum("610")]
        _610_NotifyReturn = 610,
        
        [Description("611 - Уведомление отправителя о регистрации получателя в ИС МДЛП и приемке на склад лекарственных препаратов, ранее отгруженных на незарегистрированное место деятельности")]
        [XmlEnum("611")]
        _611_NotifyMoveToUnregister = 611,
        
        [Description("612 - Уведомление Получателя об отгрузке лекарственных препаратов со склада Отправителя в рамках смены владельца лекарственных препаратов")]
        [XmlEnum("612")]
        _612_NotifyChangeOwnerGov = 612,
        
        [Description("613 - Уведомление об отгрузке лекарственных препаратов в Российскую Федерацию")]
        [XmlEnum("613")]
        _613_NotifyForeignShipment = 613,
        
        [Description("614 - Уведомление о ввозе лекарственных препаратов в Российскую Федерацию")]
        [XmlEnum("614")]
        _614_NotifyImportShipment = 614,
        
        [Description("615 - Уведомление об отгрузке лекарственных препаратов в Российскую Федерацию из стран ЕАЭС")]
        [XmlEnum("615")]
        _615_NotifyEeuShipment = 615,
        
        [Description("616 - Уведомление о ввозе из ЕАЭС и приемке лекарственных препаратов на склад покупателя")]
        [XmlEnum("616")]
        _616_NotifyEeuReceivedImporter = 616,
        
        [Description("617 - Уведомление отправителя об ошибках при приемке лекарственных препаратов на склад получателя")]
        [XmlEnum("617")]
        _617_NotifyRecipientErrorReceived = 617,
        
        [Description("618 - Уведомление собственника об отгрузке лекарственных препаратов для выпуска готовой продукции")]
        [XmlEnum("618")]
        _618_NotifyMoveToRelease = 618,
        
        [Description("619 - Уведомление получателя об отгрузке лекарственных препаратов со склада отправителя в рамках агентского договора")]
        [XmlEnum("619")]
        _619_NotifyDispatchAgent = 619,
        
        [Description("620 - Уведомление импортера о регистрации в ИС МДЛП сведений об условиях ввоза ЛП держателем РУ (или его представительством)")]
        [XmlEnum("620")]
        _620_NotifyImportInfo = 620,
        
        [Description("621 - Уведомление о регистрации в ИС МДЛП сведений о постановке в арбитраж/снятие арбитража")]
        [XmlEnum("621")]
        _621_NotifyArbitration = 621,
        
        [Description("622 - Уведомление о регистрации в ИС МДЛП сведений о возврате лекарственных препаратов контрактному производителю")]
        [XmlEnum("622")]
        _622_NotifyReturnContractProduction = 622,
        
        [Description("623 - Уведомление о регистрация в ИС МДЛП сведений о корректировке")]
        [XmlEnum("623")]
        _623_NotifyPropertyChanged = 623,
        
        [Description("624 - Уведомление отправителя о приемке лекарственных препаратов агентом в рамках агентского договор")]
        [XmlEnum("624")]
        _624_NotifyAgentAccept = 624,
        
        [Description("627 - Уведомление владельца о регистрация в ИС МДЛП сведений об оприходовании")]
        [XmlEnum("627")]
        _627_NotifyPosting = 627,
        
        [Description("628 - Уведомление владельца о регистрация в ИС МДЛП сведений об оприходовании (импорт)")]
        [XmlEnum("628")]
        _628_NotifyPostingImport = 628,
        
        [Description("703 - Регистрация в ИС МДЛП сведений об оприходовании (импорт)")]
        [XmlEnum("703")]
        _703_PostingImport = 703,
        
        [Description("811 - Регистрация в ИС МДЛП сведений о переупаковке и перемаркировке лекарственных препаратов")]
        [XmlEnum("811")]
        _811_Relabeling = 811,
        
        /// <summary>
        /// 812 registers moving goods to a legal successor's warehouse, as its description states.
        /// </summary>
        [Description("812 - Регистрация в ИС МДЛП сведений о перемещении лекарственных препаратов на склад правопреемника")]
        [XmlEnum("812")]
        _812_Relabeling = 812,
        
        [Description("911 - Регистрация в ИС МДЛП сведений об агрегировании упаковок лекарственных препаратов в третичную (заводскую, транспортную) упаковку")]
        [XmlEnum("911")]
        _911_UnitPack = 911,
        
        [Description("913 - Регистрация в ИС МДЛП сведений об изъятии упаковок лекарственных препаратов из третичной (заводской, транспортной) упаковки")]
        [XmlEnum("913")]
        _913_UnitExtract = 913,
        
        [Description("914 - Регистрация в ИС МДЛП сведений о дополнительном вложении упаковок в третичную (заводскую, транспортную) упаковку")]
        [XmlEnum("914")]
        _914_UnitAppend = 914,
        
        [Description("915 - Регистрация в ИС МДЛП сведений об агрегировании во множество третичных (заводских, транспортных) упаковок")]
        [XmlEnum("915")]
        _915_UnitMultiPack = 915,
        
        [Description("916 - Регистрация в ИС МДЛП сведений о дополнительном вложении во множество третичных (заводских, транспортных) упаковок")]
        [XmlEnum("916")]
        _916_UnitMultiAppend = 916,
        
        /// <summary>
        /// The five-digit codes from 10300 to 10552 carry data relayed from СУЗ, СКЗКМ or ККТ, per
        /// their descriptions. XmlEnum still writes them as plain digit strings such as "10300".
        /// </summary>
        [Description("10300 - Регистрация в ИС МДЛП сведений об эмиссии (информация от СУЗ)")]
        [XmlEnum("10300")]
        _10300_CodeEmission = 10300,
        
        [Description("10305 - Регистрация в ИС МДЛП сведений об отбраковке (информация от СУЗ)")]
        [XmlEnum("10305")]
        _10305_SkzkmReportOfDropout = 10305,
        
        [Description("10311 - Регистрация в ИС МДЛП сведений о завершении этапа окончательной упаковки (информация с СКЗКМ)")]
        [XmlEnum("10311")]
        _10311_SkzkmRegisterEndPacking = 10311,
        
        [Description("10319 - Регистрация в ИС МДЛП сведений об упаковке лекарственного препарата и нанесении средств идентификации за пределами территории РФ (информация с СКЗКМ)")]
        [XmlEnum("10319")]
        _10319_SkzkmForeignEmission = 10319,
        
        [Description("10511 - Регистрация в ИС МДЛП сведений о продаже лекарственного препарата в рамках розничной торговли с использование ККТ")]
        [XmlEnum("10511")]
        _10511_RetailSaleKkm = 10511,
        
        [Description("10521 - Регистрация в ИС МДЛП сведений об отпуске лекарственного препарата по льготному рецепту (информация с СКЗКМ)")]
        [XmlEnum("10521")]
        _10521_SkzkmRecipe = 10521,
        
        [Description("10522 - Регистрация в ИС МДЛП сведений об отпуске лекарственного препарата по льготному рецепту c использование ККТ")]
        [XmlEnum("10522")]
        _10522_RecipeKkm = 10522,
        
        [Description("10531 - Регистрация в ИС МДЛП сведений о выдаче лекарственного препарата для оказания медицинской помощи (информация с СКЗКМ)")]
        [XmlEnum("10531")]
        _10531_SkzkmHealthCare = 10531,
        
        [Description("10552 - Регистрация в ИС МДЛП сведений о выводе из оборота лекарственных препаратов по различным причинам (информация с СКЗКМ)")]
        [XmlEnum("10552")]
        _10552_SkzkmWithdrawal = 10552,
        
        /// <summary>
        /// 20521 is the largest code and registers connecting a disposal registrar. Any new member
        /// needs the same number in its value, its XmlEnum text and its Description prefix.
        /// </summary>
        [Description("20521 - Регистрация в ИС МДЛП сведений о подключении регистратора выбытия")]
        [XmlEnum("20521")]
        _20521_ServiceDisposalRegistrar = 20521,
    }
}

#pragma warning restore 1591
