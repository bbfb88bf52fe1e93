/*
 * Gives every test one shared STA thread, as Windows Forms requires, and a fresh data folder
 * holding the table CSV. Run queues a test to that thread and blocks until it ends, so tests run
 * one at a time. They share the host form and plug-in state created by the first Open. Cmd and
 * Pump let a test send commands and drain the follow-up messages before asserting.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ConDataGrid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs each test on one UI thread, with the host started and a table opened through the start.</summary>
internal static unsafe class TestHost
{
    private static readonly BlockingCollection<Action> s_queue = new BlockingCollection<Action>();

    static TestHost()
    {
        // Queued actions run in order on this thread; as a background thread it does not keep the
        // test process alive.
        var thread = new Thread(() => { foreach (Action a in s_queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(Action test)
    {
        Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            // The exception is stored and done is set in every case, so a failing test still
            // releases the caller, which rethrows it as the inner exception.
            s_queue.Add(() => { try { test(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
        }
        if (error != null)
            throw new Exception(error.Message, error);
    }

    internal const string Parts = "PartNo,Name,Qty,Note\nP1,Bolt,12,\nP2,Nut,5,\nP3,Washer,40,\nP4,Gear,5,\n";

    /// <summary>Writes TABLE.csv to a new data folder, loads the plug-in once and opens a data view on it.</summary>
    internal static CConDataView* Open(string csv = Parts, bool readOnly = false, string table = "PARTS")
    {
        Module1.s_dataDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dv" + Guid.NewGuid().ToString("N"))).FullName;
        string path = Path.Combine(Module1.s_dataDir, table + ".csv");
        File.WriteAllText(path, csv);
        if (readOnly)
            File.SetAttributes(path, FileAttributes.ReadOnly);
        // The host form and acrxEntryPoint(1, null) run only on the first Open; later calls reuse
        // them with a new s_dataDir.
        if (Module1.s_hostForm == null)
        {
            Module1.s_hostForm = new Form();
            Module1.s_hostForm.Show();
            Module1.acrxEntryPoint(1, null);
        }
        fixed (char* name = table)
            Assert.True(Module1.CConDataViewManager_Open(Module1.s_pDataViewManager, (char*)Module1.NewStr(table)));
        Pump();
        return Module1.CConDataViewManager_m_pView;
    }

    internal static CConRowsView* RowsView => Module1.CConDataViewManager_m_pView->m_pRowsView;
    internal static CConRowsFrame* Frame => Module1.CConDataViewManager_m_pView->m_pRowsFrame;
    internal static ConDataGridView Grid => Module1.CConRowsView_DataGridView(RowsView);
    /// <summary>
    /// Always reads PARTS.csv, so it fits only tests opened with the default table name.
    /// </summary>
    internal static string TableFile => File.ReadAllText(Path.Combine(Module1.s_dataDir, "PARTS.csv"));

    internal static void Pump()
    {
        // Draining before and after DoEvents also handles messages posted by handlers that
        // DoEvents ran.
        Module1.PumpPostedMessages();
        Application.DoEvents();
        Module1.PumpPostedMessages();
    }

    /// <summary>WM_COMMAND to the view (or the frame or bar window given), as a button or menu click.</summary>
    internal static int Cmd(uint id, void* wnd = null)
    {
        // 273 is WM_COMMAND with the ID as wParam. The int at byte offset 32 of the view or the
        // given window serves as the target handle.
        int result = Module1.SendMessageW(*(int*)((byte*)(wnd == null ? RowsView : wnd) + 32), 273u, id, 0);
        Pump();
        return result;
    }

    internal static char* S(string text) => (char*)Module1.NewStr(text);

    /// <summary>
    /// An empty Note leaves a trailing comma, as in P1,Bolt,12,.
    /// </summary>
    internal static string Row(int row) => string.Join(",", Grid.Rows[row].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
}
