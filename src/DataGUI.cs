/*
 * Lets the user tick stock codes from a list file, queue them, and download each one on a
 * background thread while a grid shows status and percent. The left grid is filled from
 * ProgramInfo.HOSEStockFile() on load, and again by the timer whenever isLoad is true; a refresh
 * thread rewrites that file and sets isLoad so the next tick reloads it. The ">>" button copies
 * ticked codes into the queue grid as Waiting rows at 0 percent. Download walks that grid calling
 * Downloader.DownloadStockData, and MoveFile then moves files at 100 percent, after
 * ProgramInfo.StockID is set for each row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using BUS;
using System.Threading;
using Sample;

namespace GUI
{
    public class DataGUI : Form
    {
        private IContainer components = null;
        private Button btnDownload;
        private DataGridView dataGridView1;
        private DataGridViewProgressColumn dataGridViewProgressColumn1;
        private Button btnStop;
        private CheckBox ckbSelectStockID;
        private DataGridView dataGridView2;
        private DataGridViewCheckBoxColumn dtgSelectStockID;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.Timer timer1;
        private Button btnRefreshStockID;
        private Button btnMove;
        private DataGridViewTextBoxColumn dtgStockID;
        private DataGridViewTextBoxColumn dtgStatus;
        private DataGridViewProgressColumn dtgProcess;
        /// <summary>
        /// The download worker; null until the first download, and set back to null by EndThread.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// While true, the next timer tick reloads the list grid from file; it starts true, so the
        /// first tick reloads once after DataGUI_Load.
        /// </summary>
        bool isLoad = true;

        public DataGUI()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.btnDownload = new Button();
            this.dataGridView1 = new DataGridView();
            this.dataGridViewProgressColumn1 = new DataGridViewProgressColumn();
            this.btnStop = new Button();
            this.ckbSelectStockID = new CheckBox();
            this.dataGridView2 = new DataGridView();
            this.dtgSelectStockID = new DataGridViewCheckBoxColumn();
            this.dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.btnRefreshStockID = new Button();
            this.btnMove = new Button();
            this.dtgStockID = new DataGridViewTextBoxColumn();
            this.dtgStatus = new DataGridViewTextBoxColumn();
            this.dtgProcess = new DataGridViewProgressColumn();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            ((ISupportInitialize)(this.dataGridView2)).BeginInit();
            this.SuspendLayout();
            // 
            // btnDownload
            // 
            this.btnDownload.Location = new Point(313, 326);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new Size(75, 23);
            this.btnDownload.TabIndex = 0;
            this.btnDownload.Text = "Download";
            this.btnDownload.UseVisualStyleBackColor = true;
            this.btnDownload.Click += new EventHandler(this.btnDownload_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
            this.dtgStockID,
            this.dtgStatus,
            this.dtgProcess});
            this.dataGridView1.Location = new Point(279, 12);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new Size(305, 298);
            this.dataGridView1.TabIndex = 2;
            // 
            // dataGridViewProgressColumn1
            // 
            this.dataGridViewProgressColumn1.HeaderText = "Process [%]";
            this.dataGridViewProgressColumn1.Name = "dataGridViewProgressColumn1";
            this.dataGridViewProgressColumn1.ProgressBarColor = Color.FromArgb(128, 64, 0);
            this.dataGridViewProgressColumn1.Resizable = DataGridViewTriState.True;
            // 
            // btnStop
            // 
            this.btnStop.Location = new Point(482, 326);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new Size(75, 23);
            this.btnStop.TabIndex = 3;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new EventHandler(this.btnStop_Click);
            // 
            // ckbSelectStockID
            // 
            this.ckbSelectStockID.AutoSize = true;
            this.ckbSelectStockID.Location = new Point(12, 293);
            this.ckbSelectStockID.Name = "ckbSelectStockID";
            this.ckbSelectStockID.Size = new Size(117, 17);
            this.ckbSelectStockID.TabIndex = 5;
            this.ckbSelectStockID.Text = "Select/Deselect All";
            this.ckbSelectStockID.UseVisualStyleBackColor = true;
            this.ckbSelectStockID.Click += new EventHandler(this.ckbSelectStockID_Click);
            // 
            // dataGridView2
            // 
            this.dataGridView2.AllowUserToAddRows = false;
            this.dataGridView2.AllowUserToDeleteRows = false;
            this.dataGridView2.AllowUserToResizeColumns = false;
            this.dataGridView2.AllowUserToResizeRows = false;
            this.dataGridView2.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView2.Columns.AddRange(new DataGridViewColumn[] {
            this.dtgSelectStockID,
            this.dataGridViewTextBoxColumn1});
            this.dataGridView2.Location = new Point(12, 12);
            this.dataGridView2.Name = "dataGridView2";
            this.dataGridView2.RowHeadersVisible = false;
            this.dataGridView2.Size = new Size(187, 275);
            this.dataGridView2.TabIndex = 4;
            this.dataGridView2.SelectionChanged += new EventHandler(this.dataGridView2_SelectionChanged);
            this.dataGridView2.CellContentClick += new DataGridViewCellEventHandler(this.dataGridView2_CellContentClick);
            // 
            // dtgSelectStockID
            // 
            this.dtgSelectStockID.HeaderText = "Select";
            this.dtgSelectStockID.Name = "dtgSelectStockID";
            this.dtgSelectStockID.Resizable = DataGridViewTriState.False;
            this.dtgSelectStockID.Width = 60;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.HeaderText = "Stock ID";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // btnRefreshStockID
            // 
            this.btnRefreshStockID.Location = new Point(22, 316);
            this.btnRefreshStockID.Name = "btnRefreshStockID";
            this.btnRefreshStockID.Size = new Size(131, 33);
            this.btnRefreshStockID.TabIndex = 6;
            this.btnRefreshStockID.Text = "Refresh Stock ID";
            this.btnRefreshStockID.UseVisualStyleBackColor = true;
            this.btnRefreshStockID.Click += new EventHandler(this.btnRefreshStockID_Click);
            // 
            // btnMove
            // 
            this.btnMove.Location = new Point(205, 100);
            this.btnMove.Name = "btnMove";
            this.btnMove.Size = new Size(52, 23);
            this.btnMove.TabIndex = 7;
            this.btnMove.Text = ">>";
            this.btnMove.UseVisualStyleBackColor = true;
            this.btnMove.Click += new EventHandler(this.btnMove_Click);
            // 
            // dtgStockID
            // 
            this.dtgStockID.HeaderText = "StockID";
            this.dtgStockID.Name = "dtgStockID";
            this.dtgStockID.ReadOnly = true;
            this.dtgStockID.Width = 65;
            // 
            // dtgStatus
            // 
            this.dtgStatus.HeaderText = "Status";
            this.dtgStatus.Name = "dtgStatus";
            this.dtgStatus.ReadOnly = true;
            // 
            // dtgProcess
            // 
            this.dtgProcess.HeaderText = "Process [%]";
            this.dtgProcess.Name = "dtgProcess";
            this.dtgProcess.ProgressBarColor = Color.FromArgb(128, 64, 0);
            this.dtgProcess.ReadOnly = true;
            this.dtgProcess.Resizable = DataGridViewTriState.True;
            // 
            // DataGUI
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(606, 385);
            this.Controls.Add(this.btnMove);
            this.Controls.Add(this.btnRefreshStockID);
            this.Controls.Add(this.ckbSelectStockID);
            this.Controls.Add(this.dataGridView2);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.btnDownload);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "DataGUI";
            this.Text = "DataGUI";
            this.Load += new EventHandler(this.DataGUI_Load);
            this.FormClosed += new FormClosedEventHandler(this.DataGUI_FormClosed);
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            ((ISupportInitialize)(this.dataGridView2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            // Keeps a second worker from starting; Download re-enables this at its end, and Stop
            // or close re-enable it too.
            btnDownload.Enabled = false;
            dataGridView1.ScrollBars = ScrollBars.None;
            _thread = new Thread(new ThreadStart(Download));
            _thread.Start();
        }

        private void Download()
        {
            // This loop runs on the worker thread started by btnDownload_Click; it reads and
            // writes the grid and the button through Invoke, on the UI thread.
            for (int i = 0; i < dataGridView1.RowCount; i++)
            {
                string code = null;
                // Invoke waits until the delegate has run, so code is filled in before the
                // download call below reads it.
                Invoke((MethodInvoker)delegate
                {
                    dataGridView1.Rows[i].Cells[1].Value = "Downloading";
                    // Past row 6 the grid scrolls so row i stays the seventh visible row; for
                    // example, i = 10 puts row 4 at the top.
                    if (i > 6)
                    {
                        dataGridView1.FirstDisplayedScrollingRowIndex = i - 6;//di chuyen tu dong
                        dataGridView1.Refresh();
                    }
                    code = dataGridView1.Rows[i].Cells[0].Value.ToString();
                });
                // Runs on the worker thread so the form stays responsive; the percent is read from
                // the static Downloader.iProcess afterwards.
                Downloader.DownloadStockData(code);
                Invoke((MethodInvoker)delegate
                {
                    dataGridView1.Rows[i].Cells[1].Value = "Finished";
                    dataGridView1.Rows[i].Cells[2].Value = Downloader.iProcess;
                    // A result of 0 percent turns the Finished just written into Fail.
                    if (Downloader.iProcess == 0)
                    {
                        dataGridView1.Rows[i].Cells[1].Value = "Fail";
                    }
                });
            }
            // After the last row, the UI is restored and files are moved; MoveFile touches the
            // grid, so it runs here on the UI thread.
            Invoke((MethodInvoker)delegate
            {
                dataGridView1.ScrollBars = ScrollBars.Both;
                btnDownload.Enabled = true;
                MoveFile();
            });
        }

        public void MoveFile()
        {
            for (int i = 0; i < dataGridView1.Rows.Count; i++)
            {
                ProgramInfo.StockID = dataGridView1.Rows[i].Cells[0].Value.ToString();
                // Cell 2 holds the number written by btnMove_Click (0) or by Download (iProcess);
                // only an exact 100 with an existing file is moved.
                if (int.Parse(dataGridView1.Rows[i].Cells[2].Value.ToString()) == 100 && File.Exists(ProgramInfo.DownloadFile()))
                {
                    // Any exception from the exclusive open, the delete or the move lands in the
                    // catch and marks the row Fail, leaving the file in place.
                    try
                    {
                        //kiem tra xem file tai ve khac ga dung dang ghi hay chua
                        using (FileStream s1 = File.Open(ProgramInfo.DownloadFile(), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            s1.Close();
                        }
                        //kiem tra tap tin xem ton tai hay chua
                        if (File.Exists(ProgramInfo.RawFile()))
                        {
                            // File.Move throws when the target exists, so an older raw file is
                            // deleted first.
                            File.Delete(ProgramInfo.RawFile());
                        }
                        File.Move(ProgramInfo.DownloadFile(), ProgramInfo.RawFile());
                    }
                    catch (Exception)
                    {
                        dataGridView1.Rows[i].Cells[1].Value = "Fail";
                    }
                }
                // Rows the worker never reached, or left mid-download, become Stop; Finished and
                // Fail rows keep their status.
                if (dataGridView1.Rows[i].Cells[1].Value.ToString() == "Downloading" || dataGridView1.Rows[i].Cells[1].Value.ToString() == "Waiting")
                {
                    dataGridView1.Rows[i].Cells[1].Value = "Stop";
                }
            }
        }

        private void EndThread()
        {
            // Joining in 100 ms steps while pumping messages lets a worker blocked in Invoke get
            // its delegate run, so the join can finish instead of both threads waiting on each
            // other.
            _thread.Abort();
            while (!_thread.Join(100)) Application.DoEvents();
            _thread = null;
        }

        private void DataGUI_FormClosed(object sender, FormClosedEventArgs e)
        {
            // A live worker is ended first so MoveFile sees a grid no other thread is changing;
            // files already at 100 percent are still moved.
            if (_thread != null && _thread.IsAlive)
            {
                EndThread();
                MoveFile();
            }
            dataGridView1.ScrollBars = ScrollBars.Both;
            btnDownload.Enabled = true;
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            if (_thread != null && _thread.IsAlive)
            {
                EndThread();
                MoveFile();
            }
            // Runs whether or not a worker existed, so the UI always returns to its idle state.
            dataGridView1.ScrollBars = ScrollBars.Both;
            btnDownload.Enabled = true;
        }

        private void DataGUI_Load(object sender, EventArgs e)
        {
            dataGridView2.Rows.Clear();
            StreamReader sr = new StreamReader(ProgramInfo.HOSEStockFile());
            // Stripping \r and splitting on \n turns "AAA\r\nBBB\r\n" into AAA, BBB and an empty
            // string; the empty entry is skipped, giving two unticked rows.
            string[] rows = sr.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray());
            sr.Close();
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] != "" && rows[i].IndexOf("\r") == -1)
                {
                    dataGridView2.Rows.Add(new object[] { false, rows[i] });//them 1 hang
                }
            }
            dataGridView2.ClearSelection();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (!isLoad)
            {
                return;
            }
            // Cleared before reloading, so each refresh causes exactly one reload.
            isLoad = false;
            dataGridView2.Rows.Clear();
            StreamReader sr = new StreamReader(ProgramInfo.HOSEStockFile());
            string[] rows = sr.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray());
            sr.Close();
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] != "" && rows[i].IndexOf("\r") == -1)
                {
                    dataGridView2.Rows.Add(new object[] { false, rows[i] });//them 1 hang
                }
            }
            dataGridView2.ClearSelection();
        }

        public void RefreshHOSEStock()
        {
            string[] code;
            try
            {
                code = Downloader.GetHOSEStock();
            }
            catch (WebException)
            {
                // The server can't be reached: the list file is kept and shown again.
                isLoad = true;
                return;
            }
            string result = "";
            for (int i = 0; i < code.Length;i++)
            {
                // One code per line with \r\n endings, which the loaders strip again.
                result += code[i] + "\r\n";
            }
            StreamWriter sw = new StreamWriter(ProgramInfo.HOSEStockFile());
            sw.Write(result);
            sw.Close();
            // The grid is not touched from this thread; setting the flag hands the reload to the
            // timer on the UI thread.
            isLoad = true;
        }

        private void btnRefreshStockID_Click(object sender, EventArgs e)
        {
            // The list stays empty until the refresh thread finishes and the next tick reloads it.
            dataGridView2.Rows.Clear();
            ckbSelectStockID.CheckState = CheckState.Unchecked;
            Thread trefresh = new Thread(new ThreadStart(RefreshHOSEStock));
            trefresh.Start();
        }

        private void ckbSelectStockID_Click(object sender, EventArgs e)
        {
            GUIHelper.CheckBoxSelectAll_Click(dataGridView2, ckbSelectStockID);
        }

        private void dataGridView2_SelectionChanged(object sender, EventArgs e)
        {
            // Removes any highlight, so rows are picked only through their Select check boxes.
            dataGridView2.ClearSelection();
        }

        private void dataGridView2_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            GUIHelper.CellContentClick(dataGridView2, ckbSelectStockID);
        }

        private void btnMove_Click(object sender, EventArgs e)
        {
            List<string> lstStockID = new List<string>();
            for (int i = 0; i < dataGridView2.Rows.Count; i++)
            {
                // Loaded rows start as false, so a ticked cell's value reads "True" through
                // ToString.
                if (dataGridView2.Rows[i].Cells[0].Value.ToString() == "True")
                {
                    lstStockID.Add(dataGridView2.Rows[i].Cells[1].Value.ToString());
                }
            }
            // The queue is replaced, not appended to; every new row starts as Waiting at 0
            // percent.
            dataGridView1.Rows.Clear();
            for (int i = 0; lstStockID != null && i < lstStockID.Count; i++)
            {
                dataGridView1.Rows.Add(new object[] { lstStockID[i], "Waiting", 0 });
            }
        }
    }
}
