/*
 * Constructing the window starts three independent jobs on the thread pool and shuts the
 * application down once all have finished. The window itself acts only as the trigger.
 */
using System;
using System.IO;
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

            // ZpracovatData is async void and is not awaited, so the constructor returns at its
            // first await. The rest resumes on the UI thread that started it, which is where
            // Shutdown is called.
            ZpracovatData();
        }

        public async void ZpracovatData()
        {
            // The three jobs run concurrently with no order between them. Errors inside Inzerat's
            // methods are logged there and never reach the catch below.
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
            // Shutdown waits for all three tasks; if any of them throws, WhenAll rethrows here, the
            // error is appended to the log and the application still shuts down.
            try
            {
                await Task.WhenAll(inzeraty, opravneniTalberel, dochazkaDPC);
            }
            catch (Exception ex)
            {
                // This writes to SluzbyAplikaci.txt, a separate log from Alsadex.txt. Awaiting
                // WhenAll rethrows only the first job's exception, so a second failure's message
                // is not logged here.
                string LogPath = @"c:\winServices\Problem_sluzba";
                if (!Directory.Exists(LogPath))
                {
                    Directory.CreateDirectory(LogPath);
                }
                using (FileStream ws2 = new FileStream(LogPath + @"\SluzbyAplikaci.txt", FileMode.OpenOrCreate, FileAccess.Write))
                using (StreamWriter sw = new StreamWriter(ws2))
                {
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":\n");
                    sw.WriteLine($"Chyba při běhu úlohy {ex.Message}\n");
                    sw.Flush();
                }
            }
            Application.Current.Shutdown();
        }
    }
}
