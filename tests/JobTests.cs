/*
 * Drives the main window end to end against a local HTTP server. A class fixture starts python's
 * http.server on the configured port and waits until it serves HOSE.txt. Each test writes the code
 * list file, opens a fresh window, clicks controls through their own protected handlers, and polls
 * grids, buttons and files while pumping messages, so timer ticks and work marshalled to the UI
 * thread still run. Some tests point the static ProgramInfo.StockServer at a refused or silent
 * port and then put it back, since later tests share that field.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BUS;
using GUI;
using Xunit;

// Runs the stand-in stock data server (stubs/www under python3 -m http.server) on the port
// that App.config names, for the tests of the jobs of shared/JOBS.md.
public class StandIn : IDisposable
{
    /// <summary>
    /// The served files sit four folders up from the test binary folder, and tests compare the
    /// downloads against them.
    /// </summary>
    public static readonly string Www = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/www"));
    private Process server;

    public StandIn()
    {
        // The port is taken from the configured URL, so the app and the server agree on it.
        string port = new Uri(ProgramInfo.StockServer).Port.ToString();
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + Www + "\"") { UseShellExecute = false });
        // Polls up to 100 times, 100 ms apart (about 10 s), until the server answers. If it never
        // answers, the constructor simply returns.
        for (int i = 0; i < 100; i++)
        {
            try { new WebClient().DownloadString(ProgramInfo.StockServer + "HOSE.txt"); return; }
            catch (WebException) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // The server process is killed only if it is still running.
        if (!server.HasExited) server.Kill();
    }
}

/// <summary>
/// xUnit creates a new instance per test, so each test opens its own window, which Dispose closes,
/// while the server fixture is shared across the class.
/// </summary>
public class JobTests : IClassFixture<StandIn>, IDisposable
{
    private DataGUI form;

    private void Open(string list)
    {
        // The window lists the codes from this file, so each test writes the list it needs before
        // opening the window.
        File.WriteAllText(ProgramInfo.HOSEStockFile(), list);
        form = new DataGUI();
        form.Show();
        // The timer's first tick reloads the list; wait for it so that it clears no click.
        FieldInfo isLoad = typeof(DataGUI).GetField("isLoad", BindingFlags.NonPublic | BindingFlags.Instance);
        Wait(() => !(bool)isLoad.GetValue(form));
    }

    public void Dispose()
    {
        if (!form.IsDisposed) form.Close();
    }

    private T Find<T>(string name) where T : Control
    {
        // Searches nested containers too and takes the first match, and indexing an empty result
        // throws.
        return (T)form.Controls.Find(name, true)[0];
    }

    private string Column(string grid, int cell)
    {
        // For example, rows AAA, BID and VNM in cell 1 give "AAA,BID,VNM", and check values show
        // as True or False.
        return string.Join(",", Find<DataGridView>(grid).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[cell].Value));
    }

    private static void Wait(Func<bool> done)
    {
        // Waits up to 500 rounds of 20 ms (about 10 s), pumping messages each round. The final
        // assert fails the test on a timeout.
        for (int i = 0; i < 500 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    private static void Call(Control control, string method, EventArgs e)
    {
        // Reflection reaches the protected On* methods, so the control runs its own handling as a
        // user action would.
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
    }

    // A mouse click on a row's Select box, through the grid's own mouse handling.
    private void ClickSelect(int row)
    {
        DataGridView grid = Find<DataGridView>("dataGridView2");
        Rectangle r = grid.GetCellDisplayRectangle(0, row, false);
        // Aiming at the centre of the cell makes the grid's hit test land on the check box in
        // column 0.
        MouseEventArgs m = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
        Call(grid, "OnMouseDown", m);
        Call(grid, "OnMouseUp", m);
        Call(grid, "OnMouseClick", m);
    }

    private void ClickSelectAll()
    {
        // Calling OnClick rather than setting Checked makes the handlers bound to the click run.
        Call(Find<CheckBox>("ckbSelectStockID"), "OnClick", EventArgs.Empty);
    }

    private void MoveAndDownload(string list)
    {
        Open(list);
        ClickSelectAll();
        // Selects every code, moves them to the right grid, then starts the download without
        // waiting for it to finish.
        Find<Button>("btnMove").PerformClick();
        Find<Button>("btnDownload").PerformClick();
    }

    [Fact]
    public void Start_FillsTheLeftGridFromTheListFile()
    {
        // The blank line and the mixed line endings are dropped, and every Select box starts
        // unchecked.
        Open("AAA\r\n\r\nBID\nVNM\n");
        Assert.Equal("AAA,BID,VNM", Column("dataGridView2", 1));
        Assert.Equal("False,False,False", Column("dataGridView2", 0));
    }

    [Fact]
    public void RefreshStockID_WritesTheServersCodesAndShowsThem()
    {
        Open("OLD\r\n");
        // Checked beforehand so the test can see the refresh clear it.
        Find<CheckBox>("ckbSelectStockID").Checked = true;
        Find<Button>("btnRefreshStockID").PerformClick();
        Assert.False(Find<CheckBox>("ckbSelectStockID").Checked);
        string[] codes = File.ReadAllLines(Path.Combine(StandIn.Www, "HOSE.txt"));
        Wait(() => Column("dataGridView2", 1) == string.Join(",", codes));
        // The list file is rewritten with CRLF after each code, for example "AAA\r\nBID\r\n".
        Assert.Equal(string.Join("\r\n", codes) + "\r\n", File.ReadAllText(ProgramInfo.HOSEStockFile()));
        // A server that refuses the connection leaves the list file as it was, shown again.
        string server = ProgramInfo.StockServer;
        // Binding to port 0 and stopping at once yields a free port with no listener, so the
        // connection is refused.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        ProgramInfo.StockServer = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/";
        Find<Button>("btnRefreshStockID").PerformClick();
        Wait(() => Column("dataGridView2", 1) == string.Join(",", codes));
        ProgramInfo.StockServer = server;
    }

    [Fact]
    public void PickCodes_KeepsSelectAllInStepWithTheRows()
    {
        Open("AAA\r\nBID\r\n");
        CheckBox all = Find<CheckBox>("ckbSelectStockID");
        // Checking one of two rows leaves select-all off, checking both turns it on, and
        // unchecking one turns it off again.
        ClickSelect(0);
        Assert.Equal("True,False", Column("dataGridView2", 0));
        Assert.False(all.Checked);
        ClickSelect(1);
        Assert.True(all.Checked);
        ClickSelect(0);
        Assert.Equal("False,True", Column("dataGridView2", 0));
        Assert.False(all.Checked);
        // Two select-all clicks first set every row and then clear every row.
        ClickSelectAll();
        Assert.Equal("True,True", Column("dataGridView2", 0));
        ClickSelectAll();
        Assert.Equal("False,False", Column("dataGridView2", 0));
    }

    [Fact]
    public void Move_PutsOnlyTheCheckedCodesIntoTheRightGrid()
    {
        Open("AAA\r\nBID\r\nVNM\r\n");
        ClickSelect(0);
        ClickSelect(2);
        Find<Button>("btnMove").PerformClick();
        Assert.Equal("AAA,VNM", Column("dataGridView1", 0));
        // Moved rows start as Waiting with progress 0.
        Assert.Equal("Waiting,Waiting", Column("dataGridView1", 1));
        Assert.Equal("0,0", Column("dataGridView1", 2));
        ClickSelect(0);
        ClickSelect(2);
        Find<Button>("btnMove").PerformClick();
        // With nothing checked, a second move leaves the right grid empty instead of keeping the
        // earlier rows.
        Assert.Equal(0, Find<DataGridView>("dataGridView1").RowCount);
    }

    [Fact]
    public void Download_FetchesEachCodeAndMovesTheCompleteFilesToRaw()
    {
        ProgramInfo.StockID = "AAA";
        // An older AAA raw file checks that a completed download replaces it.
        File.WriteAllText(ProgramInfo.RawFile(), "older raw file");
        ProgramInfo.StockID = "BID";
        // BID's raw file is deleted, so a raw file found for the last code must come from this
        // run.
        File.Delete(ProgramInfo.RawFile());
        MoveAndDownload("AAA\r\nZZZ\r\nBID\r\n");
        // The worker changes the grid and the button only on the UI thread.
        bool offThread = false;
        // Each handler ORs in InvokeRequired, so a single change made off the UI thread sets the
        // flag for good.
        Find<DataGridView>("dataGridView1").CellValueChanged += (sender, e) => offThread |= form.InvokeRequired;
        Find<Button>("btnDownload").EnabledChanged += (sender, e) => offThread |= form.InvokeRequired;
        // The button is disabled as soon as the run starts.
        Assert.False(Find<Button>("btnDownload").Enabled);
        Wait(() => Find<Button>("btnDownload").Enabled && File.Exists(ProgramInfo.RawFile()));
        Assert.False(offThread);
        // ZZZ is missing on the server, so its row ends as Fail at 0 and the run still goes on to
        // BID.
        Assert.Equal("Finished,Fail,Finished", Column("dataGridView1", 1));
        Assert.Equal("100,0,100", Column("dataGridView1", 2));
        foreach (string code in new[] { "AAA", "BID" })
        {
            ProgramInfo.StockID = code;
            Assert.Equal(File.ReadAllText(Path.Combine(StandIn.Www, code + ".csv")), File.ReadAllText(ProgramInfo.RawFile()));
            // Once the file is moved into Raw, the copy in the download folder is gone.
            Assert.False(File.Exists(ProgramInfo.DownloadFile()));
        }
        // 100 is painted as a bar in the column's ProgressBarColor, 0 as none.
        DataGridView grid = Find<DataGridView>("dataGridView1");
        Bitmap bmp = new Bitmap(grid.Width, grid.Height);
        // Renders the grid off screen so the painted colours can be read back.
        grid.DrawToBitmap(bmp, new Rectangle(0, 0, grid.Width, grid.Height));
        Rectangle done = grid.GetCellDisplayRectangle(2, 0, false), failed = grid.GetCellDisplayRectangle(2, 1, false);
        // Point (4,4) lies inside the 2 px inset, so a 100% cell shows the bar colour there, which
        // this test expects to be 128,64,0.
        Assert.Equal(Color.FromArgb(128, 64, 0).ToArgb(), bmp.GetPixel(done.X + 4, done.Y + 4).ToArgb());
        Assert.NotEqual(Color.FromArgb(128, 64, 0).ToArgb(), bmp.GetPixel(failed.X + 4, failed.Y + 4).ToArgb());
    }

    // A server that takes the connection and never answers keeps the first download running.
    private TcpListener StalledDownload()
    {
        // Port 0 picks a free port. The listener's backlog takes the connection, but nothing ever
        // reads it, so the request gets no response.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        ProgramInfo.StockServer = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
        MoveAndDownload("AAA\r\nBID\r\n");
        // Returns once the first code hangs while the second still waits, and the caller must
        // restore StockServer and stop the listener.
        Wait(() => Column("dataGridView1", 1) == "Downloading,Waiting");
        return silent;
    }

    [Fact]
    public void Stop_EndsTheDownloadAndMarksTheRowsNotReached()
    {
        string server = ProgramInfo.StockServer;
        TcpListener silent = StalledDownload();
        Find<Button>("btnStop").PerformClick();
        // The real server is restored before the listener stops, so later tests use it.
        ProgramInfo.StockServer = server;
        silent.Stop();
        // Both the hung row and the row not yet reached read Stop.
        Assert.Equal("Stop,Stop", Column("dataGridView1", 1));
        Assert.True(Find<Button>("btnDownload").Enabled);
        Assert.Equal(ScrollBars.Both, Find<DataGridView>("dataGridView1").ScrollBars);
    }

    [Fact]
    public void Close_DuringADownloadStopsItAndClosesTheWindow()
    {
        string server = ProgramInfo.StockServer;
        TcpListener silent = StalledDownload();
        string status = null;
        // The status is read in FormClosed, while the grid still exists.
        form.FormClosed += (sender, e) => status = Column("dataGridView1", 1);
        // Closing in the middle of a download must stop the worker and still dispose the form.
        form.Close();
        ProgramInfo.StockServer = server;
        silent.Stop();
        Assert.True(form.IsDisposed);
        Assert.Equal("Stop,Stop", status);
    }
}
