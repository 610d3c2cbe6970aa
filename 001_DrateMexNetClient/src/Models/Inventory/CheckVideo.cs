/*
 * Links a saved, closed check to a video time span and a file name, copying the check's id,
 * number, date and login.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using DrateMex.Contract;

	public class CheckVideo : CheckVideoLogAttrs
	{
		public CheckVideo()
		{
		}

		public CheckVideo(Check check, DateTime startVideo, DateTime endVideo, string fileName)
		{
			// An empty Id means the check was never saved; either failure throws before any field
			// is set.
			if (check.Id == Guid.Empty || check.Status != CheckStatus.Closed) {
				throw new Exception("Перед выполнение операции чек должны быть сохранен и закрыт");
			}
			this.CheckId = check.Id;
			this.NumberCheck = check.NumberDoc;
			this.DateCheck = check.Date;
			this.LoginId = check.LoginId;
			this.StartVideo = startVideo;
			this.EndVideo = endVideo;
			this.FileName = fileName;
		}

		public virtual string FileName { get; set; }
	}
}
