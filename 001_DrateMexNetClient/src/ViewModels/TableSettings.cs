using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// Column layouts of a screen's grids, kept in the file Config.SettingsPath under the key
	/// "{screen type}.{grid name}", e.g. "GoodsReport.Items".
	/// </summary>
	public class TableSettings
	{
		private readonly SlimScreen screen;

		public TableSettings(SlimScreen screen)
		{
			this.screen = screen;
			Persisted = Read();
		}

		public Dictionary<string, List<ColumnSettings>> Persisted { get; }

		private string Path => screen.Config?.SettingsPath;

		public string GetKey(DataGrid grid)
		{
			return screen.GetType().Name + "." + grid.Name;
		}

		// Records the current columns of every grid of the view and writes the file.
		public void SaveView(object view)
		{
			foreach (var grid in screen.GetControls(view).Where(x => !string.IsNullOrEmpty(x.Name)))
				Persisted[GetKey(grid)] = grid.Columns.Select((x, i) => new ColumnSettings(grid, x, i)).ToList();
			Write();
		}

		public void RestoreView(object view)
		{
			foreach (var grid in screen.GetControls(view)) {
				if (Persisted.TryGetValue(GetKey(grid), out var columns))
					columns.ForEach(x => x.Restore(grid, grid.Columns));
			}
		}

		// Forgets the layout of the grid; the screen built anew shows its default columns.
		public void Reset(DataGrid grid)
		{
			if (Persisted.Remove(GetKey(grid)))
				Write();
		}

		private Dictionary<string, List<ColumnSettings>> Read()
		{
			var result = new Dictionary<string, List<ColumnSettings>>();
			if (Path == null || !File.Exists(Path) || new FileInfo(Path).Length == 0)
				return result;
			var saved = JsonConvert.DeserializeObject<Dictionary<string, List<ColumnSettings>>>(File.ReadAllText(Path));
			return saved ?? result;
		}

		// Other screens' layouts in the file are kept.
		private void Write()
		{
			if (Path == null)
				return;
			var all = Read();
			foreach (var pair in Persisted)
				all[pair.Key] = pair.Value;
			foreach (var key in all.Keys.Where(x => x.StartsWith(screen.GetType().Name + ".") && !Persisted.ContainsKey(x)).ToArray())
				all.Remove(key);
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
			File.WriteAllText(Path, JsonConvert.SerializeObject(all, Formatting.Indented));
		}
	}
}
