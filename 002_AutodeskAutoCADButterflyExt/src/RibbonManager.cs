#if ACAD2013
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    using Autodesk.AutoCAD.ButterflyExt.Activities;
    using Autodesk.AutoCAD.ButterflyExt.Interfaces;
    using Autodesk.AutoCAD.ButterflyExt.Ribbon;
    using Autodesk.AutoCAD.Interop;
    using Autodesk.Windows;
    
    public class RibbonManager
    {
        private const string RESOURCES_PREFIX = "Autodesk.AutoCAD.ButterflyExt.resources.";
        private const string UPLOAD_ON_16 = "UploadOn16.bmp";
        private const string UPLOAD_OFF_16 = "UploadOff16.bmp";
        private RibbonTab butterflyTab;
        private bool visible;
        private Dictionary<string, System.Windows.Media.Imaging.BitmapSource> images;
        private string uploadOn16Path;
        private string uploadOff16Path;
        private int createBitMapAttempts;

        public event EventHandler ActivityClicked;
        private IList<IRibbonActivity> activities;

        public RibbonManager()
        {
            visible = false;
            images = new Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();
            createBitMapAttempts = 0;
            CreateUploadBitmaps();
            InitActivities();
        }

        private void initResourcesMap()
        {
            Stream myStream = null;
            System.Drawing.Image img = null;
            System.Drawing.Bitmap bmp = null;
            Assembly curAssembly = Assembly.GetExecutingAssembly();

            string[] resources = curAssembly.GetManifestResourceNames();
            foreach (string res in resources)
            {
                //our resources are png's
                if (res.EndsWith(".png"))
                {
                    myStream = curAssembly.GetManifestResourceStream(res);
                    if (myStream != null)
                    {
                        img = System.Drawing.Image.FromStream(myStream);
                        bmp = img as System.Drawing.Bitmap;
                        if (bmp != null)
                        {
                            images[res] = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmp.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        }

                        //delete temporary object
                        bmp = null;

                        //Closes the stream
                        myStream.Close();

                        //remove temporary object
                        myStream = null;
                    }
                }
            }
        }

        private void InitButterflyRibbonTab()
        {
            butterflyTab = new RibbonTab();
            butterflyTab.Title = "Butterfly";
            butterflyTab.Id = "ButterflyTab";
            butterflyTab.IsContextualTab = false;

            InitNoCuiActivities();
            RibbonPanel ribbonPanel;
            foreach (CompositeRibbonActivity compositeActivity in activities)
            {
                ribbonPanel = CreateRibbonPanel(compositeActivity);
                butterflyTab.Panels.Add(ribbonPanel);
            }
            this.Refresh();
            //now show UI tab
            this.Visible = true;

        }

        private void InitActivities()
        {
            activities = new List<IRibbonActivity>();

            activities.Add(new EditOnlineActivity());
            activities.Add(new WebDrawingsActivity());
            activities.Add(new TimelineActivity());
            activities.Add(new AutoUploadActivity());
            activities.Add(new ManageUploadsActivity());
            activities.Add(new UploadMoreActivity());
            activities.Add(new ShareActivity());
            activities.Add(new LinkActivity());
            activities.Add(new MessagesActivity());
            activities.Add(new MobileActivity());
        }

        private void InitNoCuiActivities()
        {
            activities = new List<IRibbonActivity>();

            CompositeRibbonActivity group1 = new CompositeRibbonActivity("Live Drawings");
            group1.Activities.Add(new EditOnlineActivity());
            group1.Activities.Add(new WebDrawingsActivity());
            group1.Activities.Add(new TimelineActivity());
            group1.Activities.Add(new AutoUploadActivity());
            group1.Activities.Add(new ManageUploadsActivity());
            group1.Activities.Add(new UploadMoreActivity());

            CompositeRibbonActivity group2 = new CompositeRibbonActivity("Collaborate");
            group2.Activities.Add(new ShareActivity());
            group2.Activities.Add(new LinkActivity());
            group2.Activities.Add(new MessagesActivity());
            CompositeRibbonActivity group3 = new CompositeRibbonActivity("Mobile");
            group3.Activities.Add(new MobileActivity());
            group3.Activities.Add(new StatusActivity());
            activities.Add(group1);
            activities.Add(group2);
            activities.Add(group3);



        }

        private RibbonPanel CreateRibbonPanel(CompositeRibbonActivity compositeActivity)
        {
            RibbonPanel panel = new RibbonPanel();
            RibbonPanelSource source = new RibbonPanelSource();
            source.Title = compositeActivity.Caption;
            RibbonButton button;
            foreach (IRibbonButtonActivity activity in compositeActivity.Activities)
            {
                button = CreateRibbonButton(activity);
                source.Items.Add(button);
            }
            panel.Source = source;

            return panel;
        }

        private RibbonButton CreateRibbonButton(IRibbonButtonActivity activity)
        {
            RibbonActivityButton btn = new RibbonActivityButton(activity);
            btn.Text = activity.Caption;
            btn.Size = activity.Size;
            btn.ShowText = true;
            btn.ShowImage = true;
            btn.Id = activity.Id;
            btn.CommandHandler = activity.CommandHandler;
            if (activity.Image != null)
            {
                btn.LargeImage = images[RESOURCES_PREFIX + activity.Image];
                btn.Orientation = activity.Orientation;
            }

            activity.Clicked += new EventHandler(activity_Clicked);
            return btn;
        }

        void activity_Clicked(object sender, EventArgs e)
        {
            if (ActivityClicked != null)
            {
                ActivityClicked(this, new EventArgs());
            }
        }

        private void RaiseActivityClickedEvent()
        {
            if (ActivityClicked != null)
            {
                ActivityClicked(this, new EventArgs());
            }
        }

        private void RefreshToolBar()
        {
            try
            {
                if (string.IsNullOrEmpty(uploadOn16Path) || string.IsNullOrEmpty(uploadOff16Path))
                {
                    if (!CreateUploadBitmaps())
                    {
                        return;
                    }
                }
                AcadMenuGroups groups = Autodesk.AutoCAD.ApplicationServices.Application.MenuGroups as AcadMenuGroups;
                if (groups != null)
                {
                    AcadMenuGroup found = groups.Item("AUTOCADWS");
                    if (found != null)
                    {
                        foreach (AcadToolbar toolbar in found.Toolbars)
                        {
                            if (toolbar == null)
                            {
                                break;
                            }
                            foreach (AcadToolbarItem item in toolbar)
                            {
                                if (item != null)
                                {
                                    if (item.Name == "Upload")
                                    {
                                        bool uploaded = MainApp.Instance.DrawingsManager.currentDocSynced();
                                        if (uploaded)
                                        {
                                            item.SetBitmaps(uploadOn16Path, uploadOn16Path);
                                        }
                                        else
                                        {
                                            item.SetBitmaps(uploadOff16Path, uploadOff16Path);
                                        }
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        private bool CreateUploadBitmaps()
        {
            if (createBitMapAttempts > 3)
            {
                return false;
            }

            try
            {
                createBitMapAttempts++;
                String path = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.LocalRootFolder.ToString();
                path = Path.Combine(path, "Resources");
                String pathOn = path + "\\" + UPLOAD_ON_16;
                String pathOff = path + "\\" + UPLOAD_OFF_16;
                if (!File.Exists(pathOn) || !File.Exists(pathOff))
                {
                    Assembly assembly = Assembly.GetCallingAssembly();
                    if (assembly != null)
                    {
                        using (Stream on_stream = assembly.GetManifestResourceStream(RESOURCES_PREFIX + UPLOAD_ON_16))
                        using (Stream off_stream = assembly.GetManifestResourceStream(RESOURCES_PREFIX + UPLOAD_OFF_16))
                        {
                            if (on_stream != null && off_stream != null)
                            {
                                WriteToFile(on_stream, pathOn);
                                WriteToFile(off_stream, pathOff);
                                uploadOn16Path = pathOn;
                                uploadOff16Path = pathOff;
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    uploadOn16Path = pathOn;
                    uploadOff16Path = pathOff;
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void WriteToFile(Stream stream, string filePath)
        {
            string pathOnly = System.IO.Path.GetDirectoryName(filePath);
            if (!System.IO.Directory.Exists(pathOnly))
            {
                System.IO.Directory.CreateDirectory(pathOnly);
            }

            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                byte[] buf = new byte[1 << 15];
                int rd;
                while ((rd = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, rd);
                }
            }
        }

        public void CommandActivated(string commandName)
        {
            try
            {
                foreach (IRibbonButtonActivity activity in activities)
                {
                    if (activity.Name == commandName)
                    {
                        this.RaiseActivityClickedEvent();
                        activity.Execute();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        public void Refresh()
        {
            try
            {
                RefreshToolBar();

                foreach (IRibbonButtonActivity activity in activities)
                {
                    activity.Refresh();
                }
            }
            catch (Exception)
            {
            }
        }

        public bool Visible
        {
            set
            {
                if (this.visible != value)
                {
                    if (value == true)
                    {
                        ComponentManager.Ribbon.Tabs.Add(butterflyTab);
                        ComponentManager.Ribbon.ActiveTab = butterflyTab;
                    }
                    else
                    {
                        ComponentManager.Ribbon.Tabs.Remove(butterflyTab);
                    }
                    this.visible = value;
                }
            }
        }
    }
}
#endif
