/*
 * Value struct bundling a doctor group item, a date range and selectable addresses; copies share
 * the same address list.
 */
using System;
using System.Collections.Generic;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public struct DoctorChecksSelector
	{
		public RpDoctorGrpItem current;
		public DateTime start;
		public DateTime end;
		public List<Selectable<Address>> addresses;
	}
}
