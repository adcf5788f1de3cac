using System.Collections.Generic;
using System.Windows;
using ReportMC603.Common;
using ReportMC603.MC603;

namespace ReportMC603
{
    /// <summary>
    /// Two buttons, one per report: heat (ЦО) and hot water (ГВС).
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void HeatButton_Click(object sender, RoutedEventArgs e)
        {
            clsMain main = new clsMain();
            main.InitCommand();
            string errorMessage;
            string stackTrace;
            if (!main.CreateReportHeat(new List<ExcelColumn>(), out errorMessage, out stackTrace))
            {
                MessageBox.Show(errorMessage, "Ошибка");
            }
        }

        private void HotWaterButton_Click(object sender, RoutedEventArgs e)
        {
            clsMain main = new clsMain();
            main.InitCommand();
            string errorMessage;
            string stackTrace;
            if (!main.CreateReportHotWater(new List<ExcelColumn>(), out errorMessage, out stackTrace))
            {
                MessageBox.Show(errorMessage, "Ошибка");
            }
        }
    }
}
