/*
 * Builds a SharePoint web part that queries Active Directory over LDAP and caches the result as an
 * XML file on the server's disk. It renders that file through three XSLT stylesheets: a drop-down
 * list of contacts, a tree grouped by key attributes, and a contact card. CreateChildControls
 * checks the settings, refreshes the file when it is missing, unreadable or older than
 * updatehours, reloads it, and then builds the controls and the layout tables. On normal requests
 * OnLoad registers client script that calls back to the part; RaiseCallbackEvent re-renders the
 * tree for the argument "T" and a contact card for any other value, leaving the markup in _callres
 * for GetCallbackResult. The callback handlers read _lorlatroXmlDoc and lorlatroTv, which only
 * CreateChildControls assigns.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Xml;
using System.Xml.Xsl;
using System.Web;
using System.IO;
using System.Net;
using System.Linq;

namespace TelvoZo.TelvoZo
{
    /// <summary>
    /// The part is its own callback target through ICallbackEventHandler, so the page routes client
    /// callbacks to RaiseCallbackEvent and GetCallbackResult here.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class TelvoZo : WebPart, ICallbackEventHandler
    {
        #region props

        /// <summary>
        /// Used as the root element name of the cached XML written by UpdateXml.
        /// </summary>
        private const string _appname = "TelvoZo";
        /// <summary>
        /// A server file-system path, not a URL; the xmllink setter falls back to it when given an
        /// empty string.
        /// </summary>
        private const string _defxmllink = @"c:\LorlatroDirectory.xml";

        /// <summary>
        /// Comma-separated LDAP attribute names. UpdateXml splits them on ',' only, loads exactly
        /// these attributes, and writes one child element per name, in this order, into every row.
        /// </summary>
        private string _qryfields = "title,department,name,mail,mobile,telephoneNumber,description,physicalDeliveryOfficeName,sAMAccountName";
        private string _qryfilter = "(&(title=*)(department=*)(objectClass=user))";
        private string _qrypath = "LDAP://DC=home,DC=local";
        /// <summary>
        /// Split on ',' in UpdateTreeView. The names are passed to the tree stylesheet as param0,
        /// param1, … and also become the TreeView binding levels after "nodes".
        /// </summary>
        private string _qrykeys = "title,department,name";
        private string _qrylogin;
        private string _qrypass;
        /// <summary>
        /// Age limit of the cache file in hours, compared strictly by IsFreshXml.
        /// </summary>
        private int _updatehours = 24;
        private string _xmllink = _defxmllink;
        private string _xsllink = @"c:\LorlatroTreeView.xsl";
        private string _xsllink2 = @"c:\LorlatroContact.xsl";
        private string _xsllink3 = @"c:\LorlatroSelect.xsl";
        private string _csslink = @"http://intranet.example/_layouts/1033/styles/TelvoZo/TelvoZo.css";
        private string _nameselect = "Выбор: ";
        private string _namesearch = "Поиск: ";
        private int _treeheight = 200;
        private string _defcontact = "";

        [WebBrowsable(true),Personalizable(PersonalizationScope.Shared),WebDisplayName("Attributes (required)"),
            WebDescription("Attributes for request to Active Directory (for example, name,title,description)")]
        public string qryfields
        {
            get { return _qryfields; }
            set { _qryfields = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Filter (required)"),
            WebDescription("Filter for request (for example, (&(title=*)(objectClass=user)))")]
        public string qryfilter
        {
            get { return _qryfilter; }
            set { _qryfilter = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Keys (required)"),
            WebDescription("Keys attributes used for XSLT transform (for example, title,department,name)")]
        public string qrykeys
        {
            get { return _qrykeys; }
            set { _qrykeys = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Domain (required)"),
            WebDescription("Domain (for example, LDAP://DC=home,DC=local or LDAP://server.local:port)")]
        public string qrypath
        {
            get { return _qrypath; }
            set { _qrypath = value; }
        }

        [WebBrowsable(true), WebDisplayName("User name (required)"),Personalizable(PersonalizationScope.Shared),
            WebDescription("User name for LDAP request (for example, administrator)")]
        public string qrylogin
        {
            get { return _qrylogin; }
            set { _qrylogin = value; }
        }

        /// <summary>
        /// The second Personalizable argument marks the value as sensitive, so the NonSensitiveData
        /// export mode set in the constructor leaves it out of exported part definitions.
        /// </summary>
        [WebBrowsable(true), Personalizable(PersonalizationScope.Shared, true), WebDisplayName("Password (required)"),
            WebDescription("Password of user (for example, 12345678)")]
        public string qrypass
        {
            get { return _qrypass; }
            set { _qrypass = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Update period in hours (required)"),
            WebDescription("Update period in hours (min 1 hour)")]
        public int updatehours
        {
            get { return _updatehours; }
            set
            {
                // Values below one are clamped, so 0 or -5 become 1 and the cache always lives at
                // least an hour.
                if (value < 1)
                    value = 1;
                _updatehours = value;
            }
        }

        /// <summary>
        /// Matched in CreateChildControls against drop-down item texts as a case-sensitive
        /// substring; "[me]" in any letter case is replaced by the current SharePoint user's
        /// display name.
        /// </summary>
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Default contact name"),
            WebDescription("Default contact name (name fragment, empty string or [me])")]
        public string defcontact
        {
            get { return _defcontact; }
            set { _defcontact = value; }
        }

        /// <summary>
        /// Auto-property with no initializer, so it starts as Left2Right (0) until configured.
        /// </summary>
        [WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Web part orientation"),
            WebDescription("Orientation of web part (horizontal or vertical)")]
        public contentorient cntorient
        { get; set; }

        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Tree height (required)"),
            WebDescription("Height of tree")]
        public int treeheight
        {
            get { return _treeheight; }
            set { _treeheight = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Path to XML file (not URI, required)"),
            WebDescription("Path to XML file for result of LDAP request (for example: C:\\TelvoZo\\LorlatroDirectory.xml)")]
        public string xmllink
        {
            get { return _xmllink; }
            set
            {
                // An empty path reverts to the default file path rather than being stored.
                if (value.Length == 0) { value = _defxmllink; }
                _xmllink = value;
            }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Relative path to XSL file (required)"),
            WebDescription("Relative path to XSL file for transform XML to tree (for example: /TelvoZo/LorlatroTreeView.xsl)")]
        public string xsllink
        {
            get { return _xsllink; }
            set { _xsllink = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Relative path to XSL file (required)"),
            WebDescription("Relative path to XSL file for transform XML to contact card (for example: /TelvoZo/LorlatroContact.xsl)")]
        public string xsllink2
        {
            get { return _xsllink2; }
            set { _xsllink2 = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Relative path to XSL file (required)"),
            WebDescription("Relative path to XSL file for transform XML to list of values (for example: /TelvoZo/LorlatroSelect.xsl)")]
        public string xsllink3
        {
            get { return _xsllink3; }
            set { _xsllink3 = value; }
        }

        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Relative path to CSS file (required)"),
            WebDescription("Relative path to CSS file (for example: /TelvoZo/TelvoZo.css)")]
        public string csslink
        {
            get { return _csslink; }
            set {_csslink = value;}
        }

        #endregion

        #region service
        
        /// <summary>
        /// The checks run in a fixed order and the first failure wins, with its message left in
        /// result. Fields, filter, keys and path must be non-empty and contain no space because
        /// they are split or passed on as-is; the XML, XSL and CSS paths are only checked for
        /// emptiness. An exception from any check, such as an unset property, is caught and
        /// reported as a failure message instead of propagating.
        /// </summary>
        private bool CheckProperties(out string result)
        {
            result = "";
            try
            {
                if (_qryfields.Length == 0) 
                { 
                    result = "Sorry, query fields is absent.";
                    return false;
                }
                if (_qryfields.Contains(" "))
                {
                    result = "Sorry, query fields contains a space. This is unacceptable.";
                    return false;
                }
                if (_qryfilter.Length == 0) 
                { 
                    result = "Sorry, query filter is absent.";
                    return false;
                }
                if (_qryfilter.Contains(" "))
                {
                    result = "Sorry, query filter contains a space. This is unacceptable.";
                    return false;
                }
                if (_qrykeys.Length == 0) 
                { 
                    result = "Sorry, query keys is absent.";
                    return false;
                }
                if (_qrykeys.Contains(" "))
                {
                    result = "Sorry, query keys contains a space. This is unacceptable.";
                    return false;
                }

                if (_qrypath.Length == 0)
                {
                    result = "Sorry, query path is absent.";
                    return false;
                }
                if (_qrypath.Contains(" "))
                {
                    result = "Sorry, query path contains a space. This is unacceptable.";
                    return false;
                }

                if (_xmllink.Length == 0) 
                { 
                    result = "Sorry, xml file name is absent."; 
                    return false;
                }
                if (_xsllink.Length == 0) 
                { 
                    result = "Sorry, xsl file name for transform to tree is absent."; 
                    return false;
                }
                if (_xsllink2.Length == 0) 
                { 
                    result = "Sorry, xsl file name for transform to contact is absent.";
                    return false;
                }
                if (_xsllink3.Length == 0)
                {
                    result = "Sorry, xsl file name for transform to list is absent.";
                    return false;
                }
                if (_csslink.Length == 0) 
                { 
                    result = "Sorry, css file name is absent."; 
                    return false;
                }
            }
            catch (Exception e)
            { 
                result = "CheckProperties failed with message: " + e.Message; 
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses the stylesheet into an XmlDocument with no resolver, so external references are
        /// not fetched while parsing. It then compiles the stylesheet with the document() function
        /// and scripts disabled. xsl:import or xsl:include go through an XmlUrlResolver that
        /// carries the process's default network credentials. The output is collected into a
        /// string. The method always returns true; any failure surfaces as an exception, which
        /// every caller catches and turns into a message.
        /// </summary>
        private bool TransformIt(out string result, XmlDocument doc, string xsllink_tmp, XsltArgumentList xslArg)
        {
            XmlDocument d2 = new XmlDocument();
            d2.XmlResolver = null;
            d2.Load(xsllink_tmp);
            XsltSettings xset = new XsltSettings();
            xset.EnableDocumentFunction = false;
            xset.EnableScript = false;
            XmlUrlResolver res = new XmlUrlResolver();
            res.Credentials = CredentialCache.DefaultNetworkCredentials;
            XslCompiledTransform XSLTran = new XslCompiledTransform();
            XSLTran.Load(new XmlNodeReader(d2),xset,res);
            StringWriter sw = new StringWriter();
            XSLTran.Transform(new XmlNodeReader(doc), xslArg, sw);
            result = sw.ToString();
            sw.Close();
            return true;
        }

        /// <summary>
        /// The file is loaded into the caller's document even when it turns out to be stale, so the
        /// caller can keep using it. A load error, a missing DateTime attribute or an unparsable
        /// date all yield 2. For example, with _updatehours 24, a stamp 30 hours old gives
        /// TotalHours 30 &gt; 24 and returns 1, while exactly 24 hours still counts as fresh.
        /// </summary>
        private int IsFreshXml(ref XmlDocument doc, out string result) // 0 - fresh, 1 - expired, 2 - failed
        {
            result = "";
            if (File.Exists(_xmllink))
            {
                try
                {
                    doc.Load(_xmllink);
                }
                catch (Exception e) 
                {
                    result = "Load document '" + _xmllink + "' is failed with message: " + e.Message;
                    return 2; 
                }
                DateTime dt; TimeSpan ts;
                try
                {
                    // The first child node must be the root element carrying DateTime; if it is
                    // any other node, the lookup throws and the method returns 2.
                    dt = DateTime.Parse(doc.ChildNodes[0].Attributes["DateTime"].Value);
                    ts = DateTime.Now - dt;
                    if (ts.TotalHours > _updatehours)
                    {
        				result = "Time is up!";
                        return 1; 
                    }
                }
                catch (Exception e) 
                {
                    result = "Sorry, reading data from " + _xmllink + " is failed with message: " + e.Message;
                    return 2; 
                }
            }
            else
            {
                result = "Sorry, file " + _xmllink + " is absent.";
                return 2; 
            }
            return 0;
        }

        /// <summary>
        /// Each stage has its own try, so the message names the stage that failed. The new tree is
        /// built in detached nodes and swapped into doc only at the end, so any failure before that
        /// leaves doc holding whatever was loaded earlier. On success the document is saved over
        /// _xmllink.
        /// </summary>
        private bool UpdateXml(ref XmlDocument doc, out string result)
        {
            result = "";

            DirectoryEntry ldap;
            DirectorySearcher src;
            try
            {
                ldap = new DirectoryEntry();
                ldap.Path = _qrypath;
                ldap.Username = _qrylogin;
                ldap.Password = _qrypass;
                // Binds with the configured account and password, using Secure authentication.
                ldap.AuthenticationType = AuthenticationTypes.Secure;
            }
            catch (Exception e)
            { result = "Query path using is failed with error message: " + e.Message; return false; }
            try
            {
                src = new DirectorySearcher();
                src.SearchRoot = ldap;
                src.Filter = _qryfilter;
            }
            catch (Exception e)
            { result = "Query filter using is failed with error message: " + e.Message; return false; }
            string[] fields;
            try
            {
                fields = _qryfields.Split(new char[] { ',' });
                // The same fields array later drives the child elements of each row, so requested
                // and written attributes always match.
                src.PropertiesToLoad.AddRange(fields);
            }
            catch (Exception e)
            { result = "Query fields using is failed with error message: " + e.Message; return false; }
            SearchResultCollection all;
            try
            {
                all = src.FindAll();
            }
            catch (Exception e)
            { result = "Query is failed with error message: " + e.Message; return false; }

            XmlNode root = doc.CreateNode(XmlNodeType.Element, _appname, null);
            XmlAttribute atr = doc.CreateAttribute("Version"); atr.Value = "1.0"; root.Attributes.Append(atr);
            // Written in universal sortable form (yyyy-MM-dd HH:mm:ssZ). IsFreshXml and IsReadyXml
            // read this attribute back to judge age and report the update time.
            atr = doc.CreateAttribute("DateTime"); atr.Value = DateTime.Now.ToUniversalTime().ToString("u"); root.Attributes.Append(atr);
            // These four elements record the settings that produced the file next to the rows.
            XmlNode inf = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryFields", null); inf.InnerText = _qryfields; root.AppendChild(inf);
            inf = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryFilter", null); inf.InnerText = _qryfilter; root.AppendChild(inf);
            inf = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryDomain", null); inf.InnerText = _qrypath; root.AppendChild(inf);
            inf = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryKeys", null); inf.InnerText = _qrykeys; root.AppendChild(inf);
            
            XmlNode rows = doc.CreateNode(XmlNodeType.Element, "LorlatroRows", null);

            DirectoryEntry user;
            XmlNode user_row;
           
            try
            {
                int cnt = 0;
                foreach (SearchResult rs in all)
                {
                    
                    user = rs.GetDirectoryEntry();
                    
                    user_row = doc.CreateNode(XmlNodeType.Element, "LorlatroRow", null);
                    // Rows are numbered 0, 1, 2 … in the order FindAll returned them.
                    atr = doc.CreateAttribute("id"); atr.Value = cnt.ToString(); user_row.Attributes.Append(atr);

                    foreach (string f in fields)
                    {
                        inf = doc.CreateNode(XmlNodeType.Element, f, null);
                        PropertyValueCollection ks = user.Properties[f];
                        // Only the first value of a multi-valued attribute is kept. A missing
                        // attribute leaves an empty element, so every row has the same set of
                        // children.
                        if (ks.Count > 0) { inf.InnerText = ks[0].ToString(); }
                        user_row.AppendChild(inf);
                    }
                    
                    // no user.Close(): under Mono it closes the search's shared connection and the next row fails
                    rows.AppendChild(user_row);

                    cnt++;
                    
                }
            }
            catch (Exception e)
            { result = "Query result extracting is failed with error message: " + e.Message; return false; }

            root.AppendChild(rows);
            try
            {
                // RemoveAll drops the previously loaded content so the document holds only the new
                // root before it overwrites the file.
                doc.RemoveAll();
                doc.AppendChild(root);
                doc.Save(_xmllink);
            }
            catch (Exception e)
            { result = "Query append & save is failed with error message: " + e.Message; return false; }
            return true;
        }
        
        /// <summary>
        /// Always reloads the file from disk, so the document matches the file even when UpdateXml
        /// failed and a stale copy is used. On success, result becomes the "Updated at" status
        /// text. Because the stamp ends in Z, DateTime.Parse returns it converted to server local
        /// time.
        /// </summary>
        private bool IsReadyXml(ref XmlDocument doc, out string result)
        {
            result = "";
            try
            {
                doc.Load(_xmllink); // the file path that IsFreshXml and UpdateXml use, not mapped
                DateTime dt = DateTime.Parse(doc.ChildNodes[0].Attributes["DateTime"].Value);
                result = "Updated at " + dt.ToString();
            }
            catch (Exception e) 
            {
                result = "Sorry, reading date from " + _xmllink + " is failed with message: " + e.Message;
                return false; 
            }
            return true;
        }

        /// <summary>
        /// Transforms with the list stylesheet without parameters and binds the output string
        /// through an XmlDataSource. The generated elements must carry text and value attributes;
        /// the value becomes the option value that the client later sends as the callback argument.
        /// </summary>
        private bool UpdateDropDownList(XmlDocument doc, ref DropDownList control, out string result)
        {
            result = "";
            string trn;
            bool chg;
            try
            {
                chg = TransformIt(out trn, doc, _xsllink3, null);
                if (!chg) { result = "XSL transform for DropDownList is failed."; return false; }
                if (trn.Length == 0) { result = "Result of XSL transform for DropDownList is empty."; return false; }
            }
            catch (Exception e)
            { result = "XSL transform for DropDownList is failed: " + e.Message; return false; }

            XmlDataSource nds;
            try
            {
                nds = new XmlDataSource();
                // Caching is off so each bind uses the string just produced rather than an earlier
                // cached one.
                nds.EnableCaching = false; nds.Data = trn;
                control.DataSource = nds;
                control.DataTextField = "text"; control.DataValueField = "value";
                control.DataBind(); 
            }
            catch { result = "Data bind for DropDownList is failed."; return false; } 

            return true;
        }

        /// <summary>
        /// For keys "title,department,name", the stylesheet receives param0=title,
        /// param1=department and param2=name. The bindings are made for
        /// "nodes,title,department,name": every level except the last only expands when clicked.
        /// The last level, "name", is the leaf and also takes its image, navigation URL and
        /// tooltips from the element's attributes. Every level shows its "text" attribute as the
        /// label.
        /// </summary>
        private bool UpdateTreeView(XmlDocument doc, ref TreeView control, out string result)
        {
            result = "";
            string trn;
            bool chg;
                        string[] keys;
            XsltArgumentList xslArg;
            int kn;
            try
            {
                xslArg = new XsltArgumentList();
                keys = _qrykeys.Split(new char[] { ',' });
                for (kn = 0; kn < keys.Length; kn++) xslArg.AddParam("param" + kn, string.Empty, keys[kn]);
                chg = TransformIt(out trn, doc, _xsllink, xslArg);
                if (!chg) { result = "XSL transform for TreeView is failed."; return false; }
                if (trn.Length == 0) { result = "Result of XSL transform for TreeView is empty."; return false; }
            }
            catch (Exception e)
            { result = "XSL transform for TreeView is failed: " + e.Message; return false; }

            XmlDataSource nds;
            TreeNodeBinding nfs;
            int n0;
            try
            {
                nds = new XmlDataSource();
                nds.EnableCaching = false; nds.Data = trn;
                control.DataSource = nds;
                keys = ("nodes," + _qrykeys).Split(new char[] { ',' });
                for (n0 = 0; n0 < keys.Length; n0++)
                {
                    nfs = new TreeNodeBinding();
					if (n0 < keys.Length - 1)
                    { nfs.SelectAction = TreeNodeSelectAction.Expand; }
                    else
                    {
						nfs.ImageUrlField = "imageurl";nfs.ImageToolTipField = "imagetooltip";nfs.NavigateUrlField = "navigateurl";nfs.ToolTipField = "tooltip";
                    }
                    nfs.DataMember = keys[n0]; nfs.TextField = "text";
                    control.DataBindings.Add(nfs);
                }
                control.DataBind();
                // After binding, the first root is selected, everything is collapsed, and then the
                // root and its first child are expanded, so two levels show at first.
                if (control.Nodes.Count > 0)
                { 
                    control.Nodes[0].Select(); control.Nodes[0].SelectAction = TreeNodeSelectAction.Expand;
                    control.CollapseAll(); control.Nodes[0].Expand();
                    if (control.Nodes[0].ChildNodes.Count > 0) { control.Nodes[0].ChildNodes[0].Expand(); }
                } 
            }
            catch { result = "Data bind for TreeView is failed."; return false; }
            return true;
        }

        /// <summary>
        /// _callres is cleared first, so a failed transform leaves an empty callback result. The
        /// stylesheet receives the selected key as alxdcontactkey and the ASP.NET user name as
        /// alxdusername. On success the card markup goes into _callres, which serves both the
        /// initial contact cell and callback responses.
        /// </summary>
        private bool UpdateContact(XmlDocument doc, string arg, out string result)
        {
            result = "";
            _callres = "";

            try
            {
                string trn;
                bool chg;
                XsltArgumentList xslArg;
                xslArg = new XsltArgumentList();
                xslArg.AddParam("alxdcontactkey", string.Empty, arg);
                xslArg.AddParam("alxdusername", string.Empty, this.Context.User.Identity.Name);
                chg = TransformIt(out trn, doc, _xsllink2, xslArg);
                if (!chg) { result = "XSL transform for contact is failed."; return false; }
                if (trn.Length == 0) { result = "Result of XSL transform for contact is empty."; return false; }
                _callres = trn;
            }
            catch (Exception e)
            { result = "XSL transform for contact is failed: " + e.Message; return false; }

            return true;
        }
        
        /// <summary>
        /// Used for the "T" callback. It re-binds lorlatroTv from the shared document, renders it
        /// to HTML, and sets _callres to the tree's ClientID, a '|', then the markup. _callres is
        /// set even when binding failed; only the returned flag and message show the failure.
        /// </summary>
        protected bool UpdateTreeView(out string result)
        {
            lorlatroTv.EnableClientScript = true;
            bool chk; string action;
            chk = UpdateTreeView(_lorlatroXmlDoc, ref lorlatroTv, out action);
            StringWriter sw = new StringWriter();
            HtmlTextWriter hw = new HtmlTextWriter(sw);
            lorlatroTv.RenderControl(hw);
            _callres = sw.ToString();
            _callres = lorlatroTv.ClientID + "|" + _callres;
            result = action;
            return chk;
        }

        #endregion

        #region engine

        /// <summary>
        /// Filled in CreateChildControls and reused by the callback handlers during the same
        /// request.
        /// </summary>
        private XmlDocument _lorlatroXmlDoc;

        /// <summary>
        /// Output buffer for callbacks: written by UpdateContact and the tree-rendering overload,
        /// and read by GetCallbackResult and by CreateChildControls for the contact cell.
        /// </summary>
        private string _callres;

        private TextBox lorlatroTb;
        private DropDownList lorlatroDdl;
        private Panel lorlatroP;
        private TreeView lorlatroTv;

        /// <summary>
        /// NonSensitiveData exports omit properties flagged as sensitive, here qrypass.
        /// </summary>
        public TelvoZo()
        {
            ExportMode = WebPartExportMode.NonSensitiveData;
        }

        protected override void CreateChildControls()
        {
            bool chk; string action;
            chk = CheckProperties(out action);
            // With invalid settings, only the error label is rendered and nothing else is built.
            if (!chk) { Label e = new Label(); e.Text = action; Controls.Add(e); return; }

            // The stylesheet link goes into the page head so the CSS classes assigned below take
            // effect.
            CssLink s = new CssLink(); s.DefaultUrl = _csslink; 
            Page.Header.Controls.Add(s);

            _lorlatroXmlDoc = new XmlDocument(); _lorlatroXmlDoc.PreserveWhitespace = true;
            _lorlatroXmlDoc.XmlResolver = null;
            int chg;
            // Callbacks skip the freshness check and the LDAP query; they only reload the existing
            // file below.
            if (!Page.IsCallback)
            {
                chg = IsFreshXml(ref _lorlatroXmlDoc, out action);
                if (chg != 0)
                {
                    chk = UpdateXml(ref _lorlatroXmlDoc, out action);
                    // When the file was merely stale (1), a failed refresh is tolerated and the
                    // old file is used. Only when no usable file existed (2) does a failed query
                    // end with an error label.
                    if (!chk && chg == 2) { Label e = new Label(); e.Text = action; Controls.Add(e); return; }
                }
            }
            // Reloads from disk in every case and overwrites action with the "Updated at" status
            // text.
            chk = IsReadyXml(ref _lorlatroXmlDoc, out action);
            if (!chk) { Label e = new Label(); e.Text = action; Controls.Add(e); return; }

            // act1 receives each step's message. act2 collects the failures of the list, tree and
            // contact steps, joined by "</br>", for the error row at the bottom.
            string act1 = ""; string act2 = "";

            lorlatroTb = new TextBox();
            lorlatroTb.CssClass = "telvozoSearch";
            lorlatroTb.AutoCompleteType = System.Web.UI.WebControls.AutoCompleteType.LastName;
            // Fixed id attributes that SearchMethod looks up with getElementById.
            lorlatroTb.Attributes.Add("id", "alxdsearchcontrol");
            lorlatroTb.Attributes.Add("onkeyup", "javascript:SearchMethod()");

            lorlatroDdl = new DropDownList();
            lorlatroDdl.CssClass = "telvozoSelect";
            lorlatroDdl.Attributes.Add("id", "alxdselectcontrol");
            // Both change and click send the selected option's value as a callback, which
            // RaiseCallbackEvent turns into a contact card.
            lorlatroDdl.Attributes.Add("onchange", "javascript:InvokeMethod(this.options[this.selectedIndex].value,'')");
            lorlatroDdl.Attributes.Add("onclick", "javascript:InvokeMethod(this.options[this.selectedIndex].value,'')");
            chk = UpdateDropDownList(_lorlatroXmlDoc, ref lorlatroDdl, out act1); if (!chk) { act2 = act1; }

            lorlatroTv = new TreeView();
            lorlatroTv.CssClass = "telvozoTreeView";
            lorlatroTv.EnableClientScript = true; // true for collapse etc
            chk = UpdateTreeView(_lorlatroXmlDoc, ref lorlatroTv, out act1); if (!chk) { act2 = act2 + "</br>" + act1; }
            
            lorlatroP = new Panel();
            lorlatroP.CssClass = "telvozoPanel";
            // The tree sits in a panel of fixed pixel height (treeheight) that scrolls when the
            // tree is taller.
            lorlatroP.Height = Unit.Pixel(_treeheight); lorlatroP.ScrollBars = ScrollBars.Auto;
            lorlatroP.Controls.Add(lorlatroTv);

			string upd;
            if ((Page != null) && (!Page.IsCallback))
            {
                // upd stays "0" when there is no default contact or no item matches it.
                upd = "0"; // very first tree selection may by 0
				if (_defcontact.Trim().Length > 0) 
				{
					string ses = _defcontact;
					// ToUpper makes "[me]" match in any letter case.
					if ("[ME]" == _defcontact.ToUpper())
					{
						ses = SPContext.Current.Web.CurrentUser.Name;
					}
					// Takes the first item whose text contains the fragment with the same letter
					// case; later matches are ignored.
					ListItem ul = lorlatroDdl.Items.OfType<ListItem>().FirstOrDefault(item => item.Text.Contains(ses));
					if (ul != null) { lorlatroDdl.SelectedIndex = lorlatroDdl.Items.IndexOf(ul); upd = ul.Value; }
				}
				// The first card is built on the server for normal requests, so _callres already
				// holds it when the contact cell is filled below.
				chk = UpdateContact(_lorlatroXmlDoc, upd, out act1); if (!chk) { act2 = act2 + "</br>" + act1; }                
            }
            
            TableRow row;
            TableCell cell;

            Table lorlatroT1 = new Table();
            lorlatroT1.CssClass = "telvozoWTree";

            row = new TableRow(); // search input
            cell = new TableCell(); cell.Text = _namesearch;
            row.Cells.Add(cell);
            cell = new TableCell(); cell.HorizontalAlign = HorizontalAlign.Right; cell.Controls.Add(lorlatroTb);
            row.Cells.Add(cell);
            lorlatroT1.Rows.Add(row);

            row = new TableRow(); // user drop down list
            cell = new TableCell(); cell.Text = _nameselect;
            row.Cells.Add(cell);
            cell = new TableCell(); cell.HorizontalAlign = HorizontalAlign.Right; cell.Controls.Add(lorlatroDdl);
            row.Cells.Add(cell);
            lorlatroT1.Rows.Add(row);

            row = new TableRow(); // user tree
            cell = new TableCell(); cell.ColumnSpan = 2; cell.Controls.Add(lorlatroP);
            row.Cells.Add(cell);
            lorlatroT1.Rows.Add(row);
            
            // The cell with id alxdinfo is where OnCallComplete inserts callback results on the
            // client.
            Table lorlatroT2 = new Table(); // contact info
            lorlatroT2.CssClass = "telvozoWContact";

            row = new TableRow();
            cell = new TableCell(); cell.Attributes.Add("id", "alxdinfo");
            cell.Text = _callres;
            row.Cells.Add(cell);
            lorlatroT2.Rows.Add(row);

            Table lorlatroT0 = new Table();
            lorlatroT0.CellPadding = 0; lorlatroT0.CellSpacing = 0; lorlatroT0.Width = Unit.Percentage(100);

            // Left2Right puts the search/tree table on the left and the contact table on the
            // right, with a 6-pixel spacer cell between them; Right2Left swaps the two tables.
            if (cntorient == contentorient.Left2Right || cntorient == contentorient.Right2Left)
            {
                row = new TableRow();
                row.VerticalAlign = VerticalAlign.Top;

                cell = new TableCell();
                cell.HorizontalAlign = HorizontalAlign.Left;
                if (cntorient == contentorient.Left2Right) { cell.Controls.Add(lorlatroT1); } else { cell.Controls.Add(lorlatroT2); }
                row.Cells.Add(cell);

                cell = new TableCell(); cell.Text = "&nbsp;";
                cell.Width = Unit.Pixel(6);
                row.Cells.Add(cell);

                cell = new TableCell();
                cell.HorizontalAlign = HorizontalAlign.Right;
                if (cntorient == contentorient.Left2Right) { cell.Controls.Add(lorlatroT2); } else { cell.Controls.Add(lorlatroT1); }
                row.Cells.Add(cell);

                lorlatroT0.Rows.Add(row);
            }

            // Top2Bottom stacks the search/tree table above the contact table with a 6-pixel
            // spacer row between them; Bottom2Top reverses the order.
            if (cntorient == contentorient.Bottom2Top || cntorient == contentorient.Top2Bottom)
            {
                row = new TableRow();
                row.VerticalAlign = VerticalAlign.Top;
                cell = new TableCell();
                cell.HorizontalAlign = HorizontalAlign.Center;
                if (cntorient == contentorient.Top2Bottom) { cell.Controls.Add(lorlatroT1); } else { cell.Controls.Add(lorlatroT2); }
                row.Cells.Add(cell);
                lorlatroT0.Rows.Add(row);

                row = new TableRow();
                cell = new TableCell();
                cell.Text = "&nbsp";
                cell.Height = Unit.Pixel(6);
                row.Cells.Add(cell);
                lorlatroT0.Rows.Add(row);

                row = new TableRow();
                row.VerticalAlign = VerticalAlign.Top;
                cell = new TableCell();
                cell.HorizontalAlign = HorizontalAlign.Center;
                if (cntorient == contentorient.Top2Bottom) { cell.Controls.Add(lorlatroT2); } else { cell.Controls.Add(lorlatroT1); }
                row.Cells.Add(cell);
                lorlatroT0.Rows.Add(row);
            }

            string txt;
            // After a successful IsReadyXml, action holds its status text, which becomes the
            // status bar text.
            if (action.Length == 0) { IsReadyXml(ref _lorlatroXmlDoc, out txt); } else { txt = action; }
            
            // The status row has a two-column text cell plus one empty cell, matching the three
            // cells of the side-by-side layout.
            row = new TableRow();
            cell = new TableCell();
            cell.ColumnSpan = 2;
            cell.CssClass = "telvozoStatusbar";
            cell.Text = txt;
            row.Cells.Add(cell);
            cell = new TableCell();
            cell.CssClass = "telvozoStatusbar";
            row.Cells.Add(cell);
            lorlatroT0.Rows.Add(row);

            // The error row appears only when the list, tree or contact step reported a failure,
            // and spans all three columns.
            if (act2.Length != 0)
            {
                row = new TableRow();
                cell = new TableCell();
                cell.ColumnSpan = 3;
                cell.Text = act2;
                row.Cells.Add(cell);
                lorlatroT0.Rows.Add(row);
            }

            Controls.Add(lorlatroT0);
        }
        #endregion

 
        /// <summary>
        /// Script is registered only on normal requests. GetCallbackEventReference with async true
        /// produces the client call that sends argVal to RaiseCallbackEvent and hands the response
        /// to OnCallComplete.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {

            if ((Page != null) && (!Page.IsCallback))
            {
                ClientScriptManager cs = Page.ClientScript;
                string v = cs.GetCallbackEventReference(this, "argVal", "OnCallComplete", "ctxVal", true);
                // SearchMethod runs on every keyup with non-empty text. It picks the first option
                // whose upper-cased text matches the upper-cased input and fires the callback for
                // it. String.search treats the input as a regular expression. OnCallComplete
                // clears alxdinfo and inserts the returned HTML.
                string f = @"                              
                function InvokeMethod(argVal, ctxVal)
                {" + v + @"};

                function SearchMethod()
                {
                  var oSearch = document.getElementById('alxdsearchcontrol');
                  var oSelect = document.getElementById('alxdselectcontrol');
                  var txtlen = oSearch.value.length;
                  if (txtlen > 0)
                  {     
                    var cnt = oSelect.options.length;               
                    for (var i = 0; i < cnt; i++)
                    {
                       if (oSelect.options[i].text.toUpperCase().search(oSearch.value.toUpperCase()) >= 0)
                       {
                         oSelect.selectedIndex = i;
                         InvokeMethod(oSelect.options[oSelect.selectedIndex].value, '')
                         break;
                       }
                    }
                  }
                };                

                function OnCallComplete(result, context)
                { 
                  var o = document.getElementById('alxdinfo');
                  o.innerText = '';
                  o.insertAdjacentHTML('beforeEnd', result); 
                };      
                ";
                cs.RegisterClientScriptBlock(GetType(), "CallBackScript", f, true);
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// ASP.NET calls RaiseCallbackEvent before this method, so it returns whatever that call
        /// left in _callres.
        /// </summary>
        public string GetCallbackResult()
        {
            return _callres;
        }

        /// <summary>
        /// "T" re-renders the tree; any other argument, such as an option value or "0", is taken as
        /// a contact key. The status messages are discarded, so the client sees only _callres.
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            string act;
            if (eventArgument == "T") { UpdateTreeView(out act); } else { UpdateContact(_lorlatroXmlDoc, eventArgument, out act); }
        }

        
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        /// <summary>
        /// Renders the controls added in CreateChildControls, including an error label when setup
        /// stopped early.
        /// </summary>
        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        // own Direction: Mono's WebPart.Direction throws NotImplementedException when the part renders
        public override ContentDirection Direction { get; set; }

        /// <summary>
        /// Selects where the search/tree table and the contact table go in CreateChildControls; the
        /// zero member is the default for cntorient.
        /// </summary>
        public enum contentorient { Left2Right = 0, Right2Left = 1, Top2Bottom = 2, Bottom2Top = 3 }
    }
}
