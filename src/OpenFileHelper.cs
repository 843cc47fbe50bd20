/*
 * Shows a Windows open-file dialog for choosing an output path. The filter and default extension
 * come from the extension of the suggested file name.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace FlowMeterReportGenerator
{
    public class OpenFileHelper
    {
        /// <summary>
        /// Открывает диалоговое окно, чтобы выбрать пункт назначения для файла для вывода, с типом файла по умолчанию .xlsx
        /// </summary>
        public static string OpenFile() => OpenFile(".xlsx");

        public static string OpenFile(string fileName)
        {
            // CheckFileExists is off, so the user can type a name for a file that does not exist
            // yet.
            var dialog = new OpenFileDialog()
            {
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = fileName,
                DefaultExt = Path.GetExtension(fileName),
                Filter = GetFileDialogFilter(fileName),
            };

            bool? result = dialog.ShowDialog();
            // Cancelling or closing the dialog yields an empty string rather than null.
            return result == true ? dialog.FileName : "";
        }

        private static string GetFileDialogFilter(string fileName)
        {
            // The match is case-sensitive, so ".XLSX", or any extension not listed here, reaches
            // the default branch and throws.
            switch (Path.GetExtension(fileName))
            {
                case ".csv": return "Файлы CSV|*.csv";
                case ".xls":
                case ".xlsx": return $"Файлы Excel|*.xls;*.xlsx|Файлы CSV|*.csv";
                default: throw new Exception($"Не удалось определить фильтр для разрешения: {fileName}");
            }
        }
    }
}
