/*
 * Code-behind whose only action opens an external account sign-in page through ProcessHelper.Open.
 */
using System.Windows;
using Common.Tools.Helpers;

namespace DrateMex.Net.Client.Views.Waybills.UploadMarking
{
	public partial class UploadMarking
	{
		public UploadMarking()
		{
			InitializeComponent();
		}

		void Account_Click(object sender, RoutedEventArgs e)
		{
			ProcessHelper.Open("https://mdlp.crpt.ru/#/auth/signin");
		}
	}
}
