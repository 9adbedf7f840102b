using System;
using System.Threading.Tasks;
using System.Windows;

namespace SluzbyAplikaci
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Runs from the constructor, so the three jobs start as soon as the window is built;
            // the method returns at its first await.
            ZpracovatData();
        }

        public async void ZpracovatData()
        {
            Task inzeraty = Task.Run(() =>
            {
                ALSADEX.Sluzba.KontrolaInzeratu();
            });

            Task opravneniTalberel = Task.Run(() =>
            {
                ImportOpravneniTalberel.Sluzba.ImportOpravneni();
            });

            Task dochazkaDPC = Task.Run(() =>
            {
                ImportOpravneniTalberel.Sluzba.ImportDochazky();
            });
            // Shutdown waits for all three tasks; if any of them throws, WhenAll rethrows here and
            // Shutdown is skipped.
            await Task.WhenAll(inzeraty, opravneniTalberel, dochazkaDPC);
            Application.Current.Shutdown();
        }
    }
}
