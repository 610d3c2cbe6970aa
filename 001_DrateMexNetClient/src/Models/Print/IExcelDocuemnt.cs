/*
 * Anything that can render itself as an NPOI HSSF (.xls) workbook.
 */
using NPOI.HSSF.UserModel;

namespace DrateMex.Net.Client.Models.Print {
	public interface IExcelDocuemnt {
		HSSFWorkbook Excel();
	}
}
