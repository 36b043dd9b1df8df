/*
 * Runs a small HTTP ordering service inside a Windows Forms window. On load it finds the machine's
 * IP address, shows the URL and a QR code for it, and starts a background worker that accepts
 * requests on port 8080 and hands each one to the thread pool. A request either fetches a .jpg
 * from the working directory or posts a form whose "action" field selects login, menu or subtotal
 * handling. A login creates a session ID and product rows for it in a static in-memory DataTable.
 * Later posts carry that ID in a hidden field and edit those rows under a lock before the HTML
 * page is rebuilt from them. Request details are echoed to the text box through ReportProgress and
 * written to a daily log file guarded by a second lock.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Management;

namespace CSWebCGISvr
{
    /// <summary>
    /// The form hosts the listener, the request handlers and the page builders together, so every
    /// handler reaches the shared table and controls directly.
    /// </summary>
    public class MainForm : Form
    {
        ///////////////////////////////////////
        // global enviroment variable

        static object LockFile = new object();

        /// <summary>
        /// Runs the blocking accept loop off the UI thread. Its ProgressChanged event is also the
        /// only route by which pool threads put text into richTextBox1.
        /// </summary>
        private BackgroundWorker backgroundWorker1;
        private RichTextBox richTextBox1;
        private PictureBox pictureBox1;
        private TextBox textBox1;
        private IContainer components = null;

        /// <summary>
        /// One table holds every session's order lines, six rows per InstanceID, keyed by
        /// InstanceID and BarcodeID. Request handling takes a lock on this object before any read
        /// or write of it.
        /// </summary>
        static private DataTable MemDataset1 = new DataTable("MemDataset1");
		
		public MainForm()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}

        /////////////////////////////////////
        // onLoad
        /////////////////////////////////////
        void MainFormLoad(object sender, EventArgs e)
        {
            // Network process start
            _SaveLog("●程式啟動");
            //
            string localIP = GetNetworkConfig();
            textBox1.Text = "http://" + localIP + ":8080/";
            //
            pictureBox1.Image = new ZXing.BarcodeWriter()
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    Width = 300,
                    Height = 300
                }
            }
            .Write(textBox1.Text);
            //
            backgroundWorker1.WorkerReportsProgress = true;
            // The worker must have WorkerReportsProgress set before it starts. Otherwise every
            // ReportProgress call from the request threads throws.
            backgroundWorker1.RunWorkerAsync();

            // richtext init
            richTextBox1.Multiline = true;
            richTextBox1.ScrollBars = RichTextBoxScrollBars.Vertical;

            // 記憶體資料預設
            MemDataset1.Columns.Add("InstanceID", typeof(System.String));
            MemDataset1.Columns.Add("BarcodeID", typeof(System.String));
            MemDataset1.Columns.Add("PluName", typeof(System.String));
            MemDataset1.Columns.Add("unitPrice", typeof(System.Int32));
            MemDataset1.Columns.Add("qty", typeof(System.Int32));
            MemDataset1.Columns.Add("salePrice", typeof(System.Int32));
        }

        // 取得NIC的IP位址及閘道位址
        private string GetNetworkConfig()
        {
            string str = "";
            // The WMI class Win32_NetworkAdapterConfiguration returns one instance per adapter
            // configuration. The loop keeps overwriting str, so the result is the first IPv4/IPv6
            // entry of the last enabled adapter that also has a gateway.
            ManagementClass instOMCNetConfiguration = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection colInstances = instOMCNetConfiguration.GetInstances();
            foreach (ManagementObject mo in colInstances)
            {
                // ipEnabled filters out adapters with no IP stack bound. For those, IPAddress
                // would be null and the indexing below would fail.
                if (Convert.ToBoolean(mo["ipEnabled"]))
                {
                    string IpAddress = (mo["IPAddress"] as String[])[0];
                    string IpSubNet = (mo["IPSubnet"] as String[])[0];
                    string IpGateWay = "";
                    try
                    {
                        // An adapter with no default gateway leaves this property null, and the
                        // indexing throws. The empty catch then skips it, so only gateway-bearing
                        // adapters can set str. For example, a host-only virtual adapter plus a
                        // LAN adapter yields the LAN address.
                        IpGateWay = (mo["DefaultIPGateway"] as String[])[0];
                        str = IpAddress;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Returns an empty string when no adapter passed both checks.
            return str;
        }

        /// <summary>
        /// Runs on a worker thread for the life of the form. GetContext blocks until a request
        /// arrives, so the loop only ends through an exception.
        /// </summary>
        void BackgroundWorker1DoWork(object sender, DoWorkEventArgs e)
        {
            HttpListener httpListener = new HttpListener();
			
			try
			{
                // The wildcard host accepts requests addressed to any local name or IP. Start
                // throws if the process lacks permission to register that prefix, and the catch
                // below reports it.
                httpListener.Prefixes.Add("http://*:8080/");
				httpListener.Start();
				while (true) 
				{
                    // Each accepted request is queued to the thread pool at once, so several
                    // ProcessHttpClient calls can run at the same time. That is why the table and
                    // the log file each have a lock.
                    HttpListenerContext ctx = httpListener.GetContext();
					ThreadPool.QueueUserWorkItem(ProcessHttpClient, ctx);
				}
			}
			catch (Exception ex)
			{
				// This message box is raised from the worker thread, not the UI thread.
				MessageBox.Show(ex.Message);
			}
			finally
			{
				// Stop releases the port once the loop has ended through an exception.
				httpListener.Stop();
			}
        }

        void MainFormFormClosed(object sender, FormClosedEventArgs e)
        {
            if (backgroundWorker1.WorkerSupportsCancellation)
            {
                backgroundWorker1.CancelAsync();
            }
        }

		// 使用Tag為HttpListenerContext的Node對象做為Parameter
		void ProcessHttpClient(object obj)
		{
			// obj is the HttpListenerContext queued by the accept loop. The handler either writes
			// and closes its response or aborts it.
			HttpListenerContext ctx = obj as HttpListenerContext;
			HttpListenerRequest  request  = ctx.Request;
			HttpListenerResponse response = ctx.Response;

            _SaveLog("Call ProcessHttpClient() Start ...");

            // 2014.09.07 show information
            backgroundWorker1.ReportProgress(1, "[request.Headers]");
            // ReportProgress is safe to call from a pool thread because BackgroundWorker posts
            // ProgressChanged to the UI context captured when the worker started. A percentage of
            // 1 means append rather than clear.
            backgroundWorker1.ReportProgress(1, request.Headers.ToString());
            backgroundWorker1.ReportProgress(1, "[request.RawUrl]");
            backgroundWorker1.ReportProgress(1, request.RawUrl);
            _SaveLog("request.RawUrl="+request.RawUrl);
            backgroundWorker1.ReportProgress(1, "[request.AcceptTypes]");
            // AcceptTypes is null when the request has no Accept header, hence the empty array
            // fallback.
            backgroundWorker1.ReportProgress(1, string.Join("\n", request.AcceptTypes ?? new string[0]));
            backgroundWorker1.ReportProgress(1, "[request.HttpMethod]");
            backgroundWorker1.ReportProgress(1, request.HttpMethod);
            _SaveLog("request.HttpMethod=" + request.HttpMethod);
            backgroundWorker1.ReportProgress(1, "[request.Url.Query]");
            backgroundWorker1.ReportProgress(1, request.Url.Query);
            backgroundWorker1.ReportProgress(1, "[request.QueryString]");
            backgroundWorker1.ReportProgress(1, request.QueryString.ToString());
            backgroundWorker1.ReportProgress(1, "[ContentType]");
            backgroundWorker1.ReportProgress(1, request.ContentType);
            backgroundWorker1.ReportProgress(1, "[request.UserAgent]");
            backgroundWorker1.ReportProgress(1, request.UserAgent);
            backgroundWorker1.ReportProgress(1, "[request.UrlReferrer]");
            backgroundWorker1.ReportProgress(1, string.Join("\n", request.UrlReferrer));
            string documentContents;
            // The whole body is read as text using the request's declared encoding. For the forms
            // this server emits, that is the url-encoded "key=value&key=value" string that
            // StrKeyValue later parses.
            using (Stream receiveStream = request.InputStream) {
                using (StreamReader readStream = new StreamReader(receiveStream, request.ContentEncoding)) {
                    documentContents = readStream.ReadToEnd();
                }
            }
            // Splitting on '&' before unescaping gives one field per line. A %26 inside a value is
            // decoded only after the split, so it does not start a new line.
            string output_str = documentContents.Replace("&", "\n");
            output_str = Uri.UnescapeDataString(output_str);
            backgroundWorker1.ReportProgress(1, "[request.InputStream]");
            backgroundWorker1.ReportProgress(1, output_str);
            // pwd_str is still URL-encoded, while output_str is decoded. The mask therefore
            // searches for the decoded value, so "pwd=a%40b" becomes "pwd=***" in the log.
            string pwd_str = StrKeyValue(documentContents, "pwd");
            _SaveLog("documentContents=" + (pwd_str != "" ? output_str.Replace("pwd=" + Uri.UnescapeDataString(pwd_str), "pwd=***") : output_str));

            string _InstanceID = "";
            string param_str = "";
            string htm_str = "";
            string _action = "";
            int PageID = 0;

            // jpg
            if(request.RawUrl.ToLower().Contains(".jpg")) {
                // Stripping every slash maps "/01.jpg" to "01.jpg", a path relative to the current
                // directory. That is the same place GetHtml_Menu checks when it decides whether to
                // emit an img tag.
                string jpg_fn = request.RawUrl.Replace("/", "");
                _SaveLog("jpg_fn="+jpg_fn);
                // IsInBaseFolder runs before File.Exists, so a name resolving outside the working
                // directory gets a 404 even when the file exists.
                if(IsInBaseFolder(jpg_fn) && File.Exists(jpg_fn)) {
                    using (FileStream file = new FileStream(jpg_fn, FileMode.Open, FileAccess.Read))
                    {
                        byte[] output = new byte[file.Length];
                        file.Read(output, 0, (int)file.Length);
                        response.StatusCode = (int)HttpStatusCode.OK;
                        // The wildcard CORS header lets scripts from any origin read the image
                        // bytes.
                        response.Headers.Add("Access-Control-Allow-Origin", "*");        // this origin give full access to any script
                        response.ContentType = "image/jpg";
                        response.ContentLength64 = output.Length;
                        Stream outStream = response.OutputStream;
                        try
                        {
                            outStream.Write(output, 0, output.Length);
                            outStream.Close();
                        }
                        catch (Exception)
                        {
                            // On a write failure, such as a client that disconnected, the
                            // connection is dropped instead of closed normally.
                            response.Abort();
                        }
                    }
                }else{
                    // Both a missing file and a rejected path end here with an empty 404.
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    response.Close();
                }
            }else{
                // Every form page this server builds carries a hidden "action" field. A bare GET,
                // or the login-error page's form, sends none and so falls through to the login
                // page.
                _action = StrKeyValue(documentContents, "action");
                _SaveLog("_action="+_action);
                if(_action=="") {
                    htm_str = GetHtml_Login(param_str);
                }
                // An action other than login, menu or subtotal leaves htm_str empty, and the
                // response below is sent with an empty body.
                if(_action!="") {
                    // All reads and writes of MemDataset1, including the page builders called
                    // here, happen under this lock. Concurrent requests from different sessions
                    // therefore take turns.
                    lock (MemDataset1) {
                        // Login process start
                        if(_action=="login") {
                            // Trim removes surrounding spaces typed in the form before Chk_Login
                            // compares the values exactly.
                            string _usr = StrKeyValue(documentContents, "usr").Trim();
                            string _pwd = StrKeyValue(documentContents, "pwd").Trim();
                            if(Chk_Login(_usr, _pwd))
                            {
                                // The "N" format gives 32 hex digits with no dashes. That string
                                // becomes the session key stored in every row and echoed back in a
                                // hidden field.
                                _InstanceID = Guid.NewGuid().ToString("N");
                                param_str = "InstanceID="+_InstanceID+"&PageID=1";
                                // The rows must exist before GetHtml_Menu runs, because the menu
                                // lists only rows whose InstanceID matches.
                                MakeUserMenuDataSet(_InstanceID);

                                htm_str = GetHtml_Menu(param_str);
                            }else{
                                htm_str = GetHtml_LoginErr(param_str);
                            }
                        }

                        // Menu process start
                        if(_action=="menu") {
                            _InstanceID = StrKeyValue(documentContents, "InstanceID");
                            // A missing or non-numeric PageID becomes 0 through _StrToInt.
                            PageID = _StrToInt(StrKeyValue(documentContents, "PageID"));
                            // 菜單上頁
                            if(StrKeyValue(documentContents, "B1") != "") {
                                // The posted D_<barcode> selections are saved before paging, so
                                // quantities chosen on the current page are not lost. Only the
                                // pressed submit button's name is posted, so at most one of B1 to
                                // B4 is present.
                                UpdateUserMenuDataSet(_InstanceID, documentContents);
                                // Going back from page 1 computes 0, and the clamp keeps it at 1.
                                PageID = PageID - 1;
                                if (PageID < 1) {
                                    PageID = 1;
                                }
                                param_str = "InstanceID=" + _InstanceID + "&PageID=" + PageID;
                                htm_str = GetHtml_Menu(param_str); 
                            }
                            // 菜單下頁
                            if(StrKeyValue(documentContents, "B2") != "") {
                                UpdateUserMenuDataSet(_InstanceID, documentContents);
                                PageID = PageID + 1;
                                if (PageID > 1) {
                                    PageID = 1;
                                }
                                param_str = "InstanceID=" + _InstanceID + "&PageID=" + PageID;
                                htm_str = GetHtml_Menu(param_str); 
                            }
                            // 交易取消
                            if(StrKeyValue(documentContents, "B3") != "") {
                                // Cancel zeroes quantities for this session without reading the
                                // posted selections.
                                ResetUserMenuDataSet(_InstanceID);
                                param_str = "InstanceID=" + _InstanceID + "&PageID=1";
                                htm_str = GetHtml_Menu(param_str); 
                            }
                            // 清單小計
                            if(StrKeyValue(documentContents, "B4") != "") {
                                // The current selections are stored first so the subtotal page
                                // totals what was just chosen.
                                UpdateUserMenuDataSet(_InstanceID, documentContents);
                                param_str = "InstanceID=" + _InstanceID;
                                htm_str = GetHtml_SubTotal(param_str);
                            }
                        }

                        // SUBTOTAL start
                        if(_action=="subtotal") {
                            _InstanceID = StrKeyValue(documentContents, "InstanceID");
                            // 小計
                            if(StrKeyValue(documentContents, "B1") != "") {
                                // The subtotal page posts no D_ fields, so this update only acts
                                // on ticked C_ delete boxes, then redraws the totals.
                                UpdateUserMenuDataSet(_InstanceID, documentContents);
                                param_str = "InstanceID=" + _InstanceID;
                                htm_str = GetHtml_SubTotal(param_str);
                            }
                            // 繼續點餐
                            if(StrKeyValue(documentContents, "B2") != "") {
                                // Any ticked delete boxes are applied before returning to page 1
                                // of the menu.
                                UpdateUserMenuDataSet(_InstanceID, documentContents);
                                param_str = "InstanceID=" + _InstanceID + "&PageID=1";
                                htm_str = GetHtml_Menu(param_str); 
                            }
                            // 交易取消
                            if(StrKeyValue(documentContents, "B3") != "") {
                                // Cancel and checkout reset the same way. Both keep the session's
                                // rows and set their quantities and sale prices to 0.
                                ResetUserMenuDataSet(_InstanceID);
                                param_str = "InstanceID=" + _InstanceID + "&PageID=1";
                                htm_str = GetHtml_Menu(param_str); 
                            }
                            // 結帳完成
                            if(StrKeyValue(documentContents, "B4") != "") {
                                // Checkout clears the order without recording it anywhere. The
                                // user continues on an empty menu under the same InstanceID.
                                ResetUserMenuDataSet(_InstanceID);
                                param_str = "InstanceID=" + _InstanceID + "&PageID=1";
                                htm_str = GetHtml_Menu(param_str); 
                            }
                        }
                    }
                }

                // The pages declare charset UTF-8 in a meta tag, which matches this byte encoding.
                var buf = System.Text.Encoding.UTF8.GetBytes(htm_str);
                Stream ResponseStream = response.OutputStream;
                try
                {
                    ResponseStream.Write(buf, 0, buf.Length);
                    ResponseStream.Close();
                }
                catch (Exception)
                {
                    // The end-of-request log line is still written after an abort, because the
                    // catch does not return.
                    response.Abort();
                }

                _SaveLog("Call ProcessHttpClient() End");
            }
		}

        /// <summary>
        /// The search runs on an uppercased copy, so keys match case-insensitively, but the value
        /// is copied from the original string. For example, with sour "action=menu&amp;B1=x" and
        /// keystr "b1", "B1=" is found at index 12, copying starts at 15, and the result is "x".
        /// The value is returned still URL-encoded.
        /// </summary>
        private string StrKeyValue(string sour, string keystr) {
            string result = "";
            // Uppercasing keeps the string length for the text these forms send, so indices found
            // here line up with sour.
            string _str = sour.ToUpper();
            string _key = keystr.ToUpper()+"=";
            int start_index = -1;
            // The source must be longer than "KEY=". A body that is exactly "pwd=" therefore
            // returns "", the same as an absent key.
            if(_str.Length > _key.Length) {
                for(int _i=0; _i<=_str.Length-_key.Length; _i++) {
                    if(_str.Substring(_i, _key.Length) == _key) {
                        start_index = _i + _key.Length;
                        break;
                    }
                }
                if(start_index != -1) {
                    // Characters are copied up to the next '&' or the end of the string. Only the
                    // first occurrence of "KEY=" is used, and it is a plain substring match.
                    for(int _j=start_index; _j<sour.Length; _j++) {
                        if(sour.Substring(_j, 1)=="&") {
                            break;
                        }else{
                            result = result + sour.Substring(_j, 1);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true only when fn, resolved against the current directory, stays inside it.
        /// "..\x.jpg" resolves one level up and fails the prefix test.
        /// </summary>
        private bool IsInBaseFolder(string fn) {
            try
            {
                // The trailing separator stops a sibling folder whose name merely begins with the
                // base name from passing the StartsWith check.
                string basePath = Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(basePath, fn));
                // The comparison ignores case, as Windows paths do.
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Names that GetFullPath rejects, such as ones holding invalid path characters
                // from a query string, count as outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Accepts exactly one fixed user/password pair using ordinal string equality. Anything
        /// else, including empty input, returns false.
        /// </summary>
        private bool Chk_Login(string _usr, string _pwd) {
            bool result = false;
            if((_usr=="123") && (_pwd=="456")) {
                result=true;
            }
            return result;
        }

		// 從Input Stream讀取一行的字串
		private byte[] ReadLineAsBytes(System.IO.Stream SourceStream)
		{
			System.IO.MemoryStream tempStream = new System.IO.MemoryStream();
			while (true) 
			{
				int data = SourceStream.ReadByte();
				tempStream.WriteByte((byte)data);
				if (data <= 10) break;
			}
			tempStream.Position = 0;
			byte[] Result = new byte[tempStream.Length];
			tempStream.Read(Result, 0, Result.Length);
			return Result;
		}

        // Network process End

        // backgroundWorker1_ProgressChanged
        void BackgroundWorker1ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress 0 clears the log view. Every call in this file passes 1, so text is only
            // ever appended.
            if(e.ProgressPercentage == 0) {
                richTextBox1.Clear();
            }else{
                richTextBox1.AppendText(e.UserState + "\n");
            }
        }

        // ----------------------------------------------------------
        // private function
        // ----------------------------------------------------------
        private void _SaveLog(string log) {
            // "yyyymmdd" goes through FormatDateTime, which maps 'm' to 'M'. The result is
            // "yyyyMMdd", so each day writes to its own Log_ file with eight digits in the name.
            var _fn = "Log_" + FormatDateTime("yyyymmdd", DateTime.Now.Date) + ".log";
            var _time = DateTime.Now.ToString("yy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            lock (LockFile) {
                // Append mode creates the file if it is missing. FileShare.ReadWrite lets the log
                // be opened in a viewer while the server writes to it.
                using (FileStream _file = new FileStream(_fn, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Encoding.Default is the system's ANSI code page, so the Chinese log text
                    // depends on the machine's locale.
                    using (StreamWriter _log = new StreamWriter(_file, System.Text.Encoding.Default))
                    {
                        _log.WriteLine(_time + " " + log);
                    }
                }
            }
        }

        /// <summary>
        /// Translates a letter-based pattern into a .NET custom format, one character at a time.
        /// 'n' stands for minutes and 'm' for month. For example, "yyyy-mm-dd hh:nn:ss" becomes
        /// "yyyy-MM-dd HH:mm:ss", with 'h' mapped to 24-hour "H". Characters that are not letters
        /// pass through unchanged.
        /// </summary>
        private string FormatDateTime(string format, DateTime d) {
            string result = "";
            string sour_str = "";
            string deli_str = "";
            for(int _j=0; _j<=format.Length-1; _j++)  {
                sour_str = format.Substring(_j,1);
                deli_str = sour_str;
                if((sour_str=="Y") || (sour_str=="y")) deli_str = "y";
                if((sour_str=="M") || (sour_str=="m")) deli_str = "M";
                if((sour_str=="D") || (sour_str=="d")) deli_str = "d";
                if((sour_str=="H") || (sour_str=="h")) deli_str = "H";
                if((sour_str=="N") || (sour_str=="n")) deli_str = "m";
                if((sour_str=="S") || (sour_str=="s")) deli_str = "s";
                if((sour_str=="Z") || (sour_str=="z")) deli_str = "f";
                result = result + deli_str;
            }
            // InvariantInfo keeps the digits and separators independent of the machine's culture
            // settings.
            return d.ToString(result, System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        // User Control Function
        private void MakeUserMenuDataSet(string id) {
            // Adds six rows for the new session, each priced 40 with quantity and sale price 0.
            // Every login adds a further six rows for its own InstanceID.
            MemDataset1.Rows.Add(id, "01", "浦燒鰻魚", 40, 0, 0);
            MemDataset1.Rows.Add(id, "02", "甜蝦", 40, 0, 0);
            MemDataset1.Rows.Add(id, "03", "章魚", 40, 0, 0);
            MemDataset1.Rows.Add(id, "04", "北寄貝", 40, 0, 0);
            MemDataset1.Rows.Add(id, "05", "烏賊", 40, 0, 0);
            MemDataset1.Rows.Add(id, "06", "鮭魚肚", 40, 0, 0);
        }

        /// <summary>
        /// Touches only rows belonging to id. Both sides are trimmed, so stray spaces in the posted
        /// ID still match.
        /// </summary>
        private void ResetUserMenuDataSet(string id) {
            foreach(DataRow _row in MemDataset1.Rows) {
                if(_row["InstanceID"].ToString().Trim()==id.Trim()) {
                    _row["qty"] = 0;
                    // "saleprice" differs in case from the column "salePrice". DataTable falls
                    // back to a case-insensitive column lookup, so this still resolves.
                    _row["saleprice"] = 0;
                }
            }
        }

        /// <summary>
        /// Applies posted form fields to one session's rows: D_&lt;barcode&gt; sets the quantity
        /// and C_&lt;barcode&gt; deletes the line.
        /// </summary>
        private void UpdateUserMenuDataSet(string id, string param) {
            string _barcodeID = "";
            foreach(DataRow _row in MemDataset1.Rows) {
                if(_row["InstanceID"].ToString().Trim()==id.Trim()) {
                    _barcodeID = _row["BarcodeID"].ToString().Trim();
                    // A blank or absent D_ field leaves the row as it was. A non-numeric value
                    // becomes quantity 0 through _StrToInt.
                    if(StrKeyValue(param, "D_"+_barcodeID) != "") {
                        _row["qty"] = _StrToInt(StrKeyValue(param, "D_"+_barcodeID));
                        // The sale price is recomputed from the row itself. Choosing 3 of item
                        // "02" at unit price 40 stores qty 3 and salePrice 120.
                        _row["saleprice"] = (int)_row["unitprice"]*(int)_row["qty"];
                    }
                    // A checked HTML checkbox with no value attribute posts "on". Because this
                    // test runs after the D_ update, a ticked delete box wins even if a quantity
                    // was also sent.
                    if(StrKeyValue(param, "C_"+_barcodeID) == "on") {
                        _row["qty"] = 0;
                        _row["saleprice"] = 0;
                    }
                }
            }
        }

        // 將String轉為數值, 無法轉成傳回0
        private int _StrToInt(string str)
        {
            // Any parse failure returns 0, so callers can treat 0 as "missing".
            int result = 0;
            try
            {
                // Convert.ToInt32 returns 0 for null. It throws on "", "3a" or values beyond
                // Int32, and the catch turns those into 0.
                result = Convert.ToInt32(str);
            }
            catch (Exception)
            {
            }
            return result;
        }

        // Web html source control
        // 登入作業(Login)
        private string GetHtml_Login(string param_str) {
            // Builds a fixed login page. Its hidden action field routes the next post to the login
            // branch of ProcessHttpClient.
            System.Text.StringBuilder htmStr = new System.Text.StringBuilder();
            htmStr.Append("<html>");
            htmStr.Append("<head>");
            htmStr.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">");
            htmStr.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, user-scalable=no, minimum-scale=1.0, maximum-scale=1.0\" />");
            htmStr.Append("<title>登入作業</title>");
            htmStr.Append("</head>");
            htmStr.Append("<body bgcolor=\"#FFFFFF\">");
            htmStr.Append("<form method=\"POST\">");
            // The "usr" and "pwd" field names here must match the keys ProcessHttpClient reads.
            htmStr.Append("    <input type=\"hidden\" name=\"action\" value=\"login\">");
            htmStr.Append("    <p align=\"center\">登入作業</p>");
            htmStr.Append("    <p align=\"center\"><img src=\"login.jpg\" width=\"90\" height=\"90\"></p>");
            htmStr.Append("    <p align=\"center\">帳號：<input type=\"text\" size=\"20\"");
            htmStr.Append("    name=\"usr\"></p>");
            htmStr.Append("    <p align=\"center\">密碼：<input type=\"password\" size=\"20\"");
            htmStr.Append("    name=\"pwd\"></p>");
            htmStr.Append("    <p align=\"center\"><input type=\"reset\" name=\"B1\"");
            htmStr.Append("    value=\"重設\">　　　<input type=\"submit\" name=\"B2\" value=\"登入\"></p>");
            htmStr.Append("    <p>　</p>");
            htmStr.Append("</form>");
            htmStr.Append("</body>");
            htmStr.Append("</html>");
            return htmStr.ToString();
        }

        // 菜單選擇(Menu)
        private string GetHtml_Menu(string param_str) {
            // param_str is the same "key=value&" form as a request body, so StrKeyValue reads
            // InstanceID and PageID from it.
            string InstanceID = StrKeyValue(param_str, "InstanceID").Trim();
            int PageID = _StrToInt(StrKeyValue(param_str, "PageID"));
            string pic_fn = "";
            System.Text.StringBuilder htmStr = new System.Text.StringBuilder();
            htmStr.Append("<html>");
            htmStr.Append("<head>");
            htmStr.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">");
            htmStr.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, user-scalable=no, minimum-scale=1.0, maximum-scale=1.0\" />");
            htmStr.Append("<title>菜單選擇</title>");
            htmStr.Append("</head>");
            htmStr.Append("<body bgcolor=\"#FFFFFF\">");
            htmStr.Append("<form method=\"POST\">");
            htmStr.Append("    <input type=\"hidden\" name=\"action\" value=\"menu\">");
            // The session ID travels only in this hidden field. Every later post depends on it to
            // find the session's rows.
            htmStr.Append("    <input type=\"hidden\" name=\"InstanceID\" value=\"" + InstanceID + "\">");
            htmStr.Append("    <input type=\"hidden\" name=\"PageID\" value=" + PageID.ToString() + ">");
            htmStr.Append("    <p align=\"center\">分類：<select name=\"DD1\" size=\"1\">");
            htmStr.Append("        <option selected>壽司</option>");
            htmStr.Append("        <option>套餐</option>");
            htmStr.Append("    </select>　　桌號：<select name=\"DD2\" size=\"1\">");
            htmStr.Append("        <option>1</option>");
            htmStr.Append("        <option>2</option>");
            htmStr.Append("        <option>3</option>");
            htmStr.Append("        <option>4</option>");
            htmStr.Append("        <option>5</option>");
            htmStr.Append("    </select>　　序：</p>");
            htmStr.Append("    <div align=\"center\"><center><table border=\"0\">");
            htmStr.Append("    <tr>");
            htmStr.Append("        <td>商品</td>");
            htmStr.Append("        <td>ID</td>");
            htmStr.Append("        <td>名稱</td>");
            htmStr.Append("        <td>單價</td>");
            htmStr.Append("        <td>數量</td>");
            htmStr.Append("    </tr>");
            // Lists every row of the session. PageID only round-trips in the hidden field, and the
            // rows shown do not depend on it.
            foreach(DataRow _row in MemDataset1.Rows) {
                if(_row["InstanceID"].ToString().Trim() == InstanceID.Trim()) {
                    htmStr.Append("        <tr>");
                    // Images are looked up by barcode in the working directory, such as "01.jpg".
                    // When present, they are fetched back through the .jpg branch of
                    // ProcessHttpClient.
                    pic_fn = _row["BarcodeID"] + ".jpg";
                    if(File.Exists(pic_fn)) {
                        htmStr.Append("            <td><img src=\"" + pic_fn + "\" width=\"90\" height=\"55\"></td>");
                    }else{
                        htmStr.Append("            <td>　</td>");
                    }
                    htmStr.Append("            <td>" + _row["BarcodeID"] + "</td>");
                    htmStr.Append("            <td>" + _row["PluName"] + "</td>");
                    htmStr.Append("            <td>" + _row["unitPrice"] + "</td>");
                    // The select is named D_ plus the barcode, which is the key
                    // UpdateUserMenuDataSet reads back.
                    htmStr.Append("            <td><select name=\"D_" + _row["BarcodeID"] + "\" size=\"1\">");
                    // Offers quantities 0 to 10 with the stored one preselected. A stored quantity
                    // above 10 marks no option as selected.
                    htmStr.Append(GetSubHtml_ComboxItem(0, 10, (int)(_row["qty"])));
                    htmStr.Append("            </select></td>");
                    htmStr.Append("        </tr>");
                }
            }
            htmStr.Append("    </table>");
            htmStr.Append("    </center></div>");
            htmStr.Append("    <p align=\"center\">");
            htmStr.Append("    <input type=\"submit\" name=\"B1\" value=\"菜單上頁\" action2=\"pgup\">");
            htmStr.Append("    <input type=\"submit\" name=\"B2\" value=\"菜單下頁\" action2=\"pgdn\">");
            htmStr.Append("    <p align=\"center\">");
            htmStr.Append("    <input type=\"submit\" name=\"B3\" value=\"交易取消\" action2=\"cancel\">");
            htmStr.Append("    <input type=\"submit\" name=\"B4\" value=\"清單小計\" action2=\"total_list\">");
            htmStr.Append("    <p align=\"center\">　</p>");
            htmStr.Append("    <p align=\"center\">　</p>");
            htmStr.Append("</form>");
            htmStr.Append("</body>");
            htmStr.Append("</html>");
            return htmStr.ToString();
        }

        // 登入失敗(Login Error)
        private string GetHtml_LoginErr(string param_str) {
            // The form has no hidden action field, so pressing its button posts an empty action,
            // which returns the login page.
            System.Text.StringBuilder htmStr = new System.Text.StringBuilder();
            htmStr.Append("<html>");
            htmStr.Append("<head>");
            htmStr.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">");
            htmStr.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, user-scalable=no, minimum-scale=1.0, maximum-scale=1.0\" />");
            htmStr.Append("<title>登入失敗</title>");
            htmStr.Append("</head>");
            htmStr.Append("<body bgcolor=\"#FFFFFF\">");
            htmStr.Append("<form method=\"POST\">");
            htmStr.Append("    <p>　</p>");
            htmStr.Append("    <p align=\"center\"><font color=\"#FF0000\">登入錯誤, 帳密失敗 !!</font></p>");
            htmStr.Append("    <p align=\"center\">　</p>");
            htmStr.Append("    <p align=\"center\"><input type=\"submit\" name=\"B1\"");
            htmStr.Append("    value=\"重新登入\"></p>");
            htmStr.Append("    <p>　</p>");
            htmStr.Append("</form>");
            htmStr.Append("</body>");
            htmStr.Append("</html>");
            return htmStr.ToString();
        }

        // 清單小計(SubTotal)
        private string GetHtml_SubTotal(string param_str) {
            // Shows only rows with a non-zero quantity, but sums salePrice across all of the
            // session's rows. Zero rows add nothing to the total.
            string InstanceID = StrKeyValue(param_str, "InstanceID").Trim();
            int sum = 0;
            System.Text.StringBuilder htmStr = new System.Text.StringBuilder();
            htmStr.Append("<html>");
            htmStr.Append("<head>");
            htmStr.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">");
            htmStr.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, user-scalable=no, minimum-scale=1.0, maximum-scale=1.0\" />");
            htmStr.Append("<title>清單小計</title>");
            // _QueryBox wraps confirm(). Returning false from an onclick handler stops the submit,
            // so cancel and checkout need a confirmation.
            htmStr.Append("<script type=\"text/javascript\">");
            htmStr.Append("  function _QueryBox(msg)");
            htmStr.Append("  {");
            htmStr.Append("    return confirm(msg);");
            htmStr.Append("  }");
            htmStr.Append("</script>");
            htmStr.Append("</head>");
            htmStr.Append("<body bgcolor=\"#FFFFFF\">");
            htmStr.Append("<form method=\"POST\">");
            htmStr.Append("    <input type=\"hidden\" name=\"action\" value=\"subtotal\">");
            htmStr.Append("    <input type=\"hidden\" name=\"InstanceID\" value=\"" + InstanceID + "\">");
            htmStr.Append("    <p align=\"center\">分類：<select name=\"DD1\" size=\"1\">");
            htmStr.Append("        <option selected>壽司</option>");
            htmStr.Append("        <option>套餐</option>");
            htmStr.Append("    </select>　　桌號：<select name=\"DD2\" size=\"1\">");
            htmStr.Append("        <option>1</option>");
            htmStr.Append("        <option>2</option>");
            htmStr.Append("        <option>3</option>");
            htmStr.Append("        <option>4</option>");
            htmStr.Append("        <option>5</option>");
            htmStr.Append("    </select>　　序：</p>");
            htmStr.Append("    <div align=\"center\"><center><table border=\"0\">");
            htmStr.Append("    <tr>");
            htmStr.Append("        <td>刪除</td>");
            htmStr.Append("        <td>商品</td>");
            htmStr.Append("        <td>名稱</td>");
            htmStr.Append("        <td>數量</td>");
            htmStr.Append("        <td>金額</td>");
            htmStr.Append("        <td>特殊需求</td>");
            htmStr.Append("    </tr>");
            foreach(DataRow _row in MemDataset1.Rows) {
                if(_row["InstanceID"].ToString().Trim() == InstanceID.Trim()) {
                    if((int)_row["qty"] != 0) {
                        htmStr.Append("        <tr>");
                        // Each checkbox is named C_ plus the barcode. When ticked, the next
                        // subtotal-page post makes UpdateUserMenuDataSet zero that row.
                        htmStr.Append("            <td><input type=\"checkbox\" name=\"C_" + _row["BarcodeID"] + "\"></td>");
                        htmStr.Append("            <td>" + _row["BarcodeID"] + "</td>");
                        htmStr.Append("            <td>" + _row["PluName"] + "</td>");
                        htmStr.Append("            <td>" + _row["qty"] + "</td>");
                        htmStr.Append("            <td>" + _row["salePrice"] + "</td>");
                        htmStr.Append("            <td>  </td>");
                        htmStr.Append("        </tr>");
                    }
                    sum = sum + (int)_row["salePrice"];
                }
            }
            htmStr.Append("    </table>");
            htmStr.Append("    </center></div><p align=\"center\">");
            // The total is shown as the label of button B1. Pressing it re-posts with action
            // subtotal and refreshes after applying any deletions.
            htmStr.Append("    <input type=\"submit\" name=\"B1\" value=\"小計：" + sum.ToString() + "\">");
            htmStr.Append("    <p align=\"center\">　</p>");
            htmStr.Append("    <p align=\"center\">　</p>");
            htmStr.Append("    <p align=\"center\">");
            htmStr.Append("    <input type=\"submit\" name=\"B2\" value=\"繼續點餐\">　");
            htmStr.Append("    <input type=\"submit\" name=\"B3\" value=\"交易取消\" onclick=\"return _QueryBox('是否確認[交易取消]')\">　");
            htmStr.Append("    <input type=\"submit\" name=\"B4\" value=\"結帳完成\" onclick=\"return _QueryBox('是否確認[結帳完成]')\">");
            htmStr.Append("    </p>");
            htmStr.Append("    <p align=\"center\">　</p>");
            htmStr.Append("    <p align=\"center\">　</p>");
            htmStr.Append("</form>");
            htmStr.Append("</body>");
            htmStr.Append("</html>");
            return htmStr.ToString();
        }

        // sub html control
        private string GetSubHtml_ComboxItem(int _from, int _to, int select_id) {
            // Both ends are inclusive. 0 to 10 yields 11 options, and only the one equal to
            // select_id is marked selected.
            System.Text.StringBuilder htmStr = new System.Text.StringBuilder();
            for(int _id=_from; _id<=_to; _id++) {
                if (_id == select_id) {
                    htmStr.Append("                <option selected>" + _id.ToString() + "</option>");
                }else{
                    htmStr.Append("                <option>" + _id.ToString() + "</option>");
                }
            }
            return htmStr.ToString();
        }

        // DoubleClick
        void TextBox1DoubleClick(object sender, EventArgs e)
        {
            // Passing the URL to Process.Start opens it with the shell's default handler, normally
            // a browser.
            Process.Start(textBox1.Text);
        }
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only managed components are disposed here. The listener and worker are not in
			// components.
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Windows Forms Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorker1DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BackgroundWorker1ProgressChanged);
            // 
            // richTextBox1
            // 
            this.richTextBox1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.richTextBox1.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextBox1.Location = new System.Drawing.Point(0, 168);
            this.richTextBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(624, 273);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "text";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(12, 13);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(151, 138);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(177, 13);
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(435, 22);
            this.textBox1.TabIndex = 2;
            this.textBox1.Text = "http://";
            this.textBox1.DoubleClick += new System.EventHandler(this.TextBox1DoubleClick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 441);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.richTextBox1);
            this.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "MainForm";
            this.Text = "CSWebCGISvr";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainFormFormClosed);
            this.Load += new System.EventHandler(this.MainFormLoad);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
    }
}
