/*
 * Describes a journal entry that links a file on disk to a name and, optionally, to another
 * persisted entity by its uint or Guid key and class name. The icon property turns the file's
 * associated shell icon into a WPF image for display.
 */
using Common.NHibernate;
using NHibernate;
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrateMex.Net.Client.Models
{
	public class JournalRecord
	{
		public JournalRecord()
		{ }

		public JournalRecord(string name, string filename)
		{
			CreateAt = DateTime.Now;
			Name = name;
			Filename = filename;
		}

		public JournalRecord(Loadable loadable, string name, string filename)
		{
			CreateAt = DateTime.Now;
			// Only uint and Guid keys are accepted, each kept in its own property; any other key
			// type throws.
			var key = loadable.GetId();
			if (key is uint u)
				RecordId = u;
			else if (key is Guid g)
				RecordGuidId = g;
			else
				throw new Exception($"Неизвестный тип идентификатора {key}");
			// GetClass resolves the real entity class behind an NHibernate proxy, so the proxy's
			// type name is not stored.
			RecordType = NHibernateUtil.GetClass(loadable).Name;
			Name = name;
			Filename = filename;
		}

		public virtual uint Id { get; set; }
		public virtual DateTime CreateAt { get; set; }
		public virtual string Name { get; set; }
		public virtual string Filename { get; set; }
		public virtual string RecordType { get; set; }
		public virtual uint RecordId { get; set; }
		public virtual Guid RecordGuidId { get; set; }

		public virtual ImageSource FileTypeIcon
		{
			get
			{
				if (string.IsNullOrEmpty(Filename) || !File.Exists(Filename))
					return null;
				if (!File.Exists(Filename))
					return null;

				var icon = Icon.ExtractAssociatedIcon(Filename);
				return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new Int32Rect(0, 0, icon.Width, icon.Height),
					BitmapSizeOptions.FromWidthAndHeight(icon.Width, icon.Height));
			}
		}
	}
}
