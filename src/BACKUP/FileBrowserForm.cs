/*
 * Shows a two-pane browser over the backup source folders held in the manager's configuration: a
 * folder tree that fills itself on first expand, and a details list of the selected folder's
 * contents with each file's backup status. The constructor builds the controls and then adds one
 * root node per configured source. Each tree node carries its folder path in Tag, and a null Tag
 * marks a node that cannot be opened or listed. Selecting a node rebuilds the list and both image
 * lists. Those image lists are shared with the tree, and they hold a drawn folder icon plus one
 * status-badged icon per file, built on top of the base icon that ShellIcon supplies.
 */
using System;


using System.Drawing;

using System.Drawing.Drawing2D;

using System.IO;

using System.Windows.Forms;






namespace BACKUP

{
    public class FileBrowserForm : Form

    {

        /// <summary>
        /// Supplies the configured source paths and the per-file backup status used for the list
        /// and the badges.
        /// </summary>
        private readonly BackupManager _manager;

        private TreeView _treeView;

        private ListView _listView;

        /// <summary>
        /// Shared by the tree and by the list's small view. It is cleared on every load, so the
        /// "folder" key must be re-added each time for tree nodes to keep their icons.
        /// </summary>
        private ImageList _imageListSmall;

        /// <summary>
        /// Kept in lockstep with the small list: images go into both lists in the same order, so
        /// one index is valid in either.
        /// </summary>
        private ImageList _imageListLarge;

        private SplitContainer _splitContainer;



        /// <summary>
        /// InitializeComponent must run first, because LoadConfiguredPaths fills the tree and image
        /// lists that it creates.
        /// </summary>
        public FileBrowserForm(BackupManager manager)

        {

            _manager = manager;

            InitializeComponent();

            LoadConfiguredPaths();

        }



        /// <summary>
        /// Under the right-to-left layout the split container mirrors, so the tree in Panel1 sits
        /// on the right and the file list on the left. The four list columns define the order in
        /// which LoadFiles adds sub-items.
        /// </summary>
        private void InitializeComponent()

        {

            Text = "مستعرض ملفات النسخ الاحتياطي";

            Size = new Size(1000, 700);

            StartPosition = FormStartPosition.CenterScreen;

            RightToLeft = RightToLeft.Yes;

            RightToLeftLayout = true;

            BackColor = Color.FromArgb(230, 230, 230);



            // Image Lists for File Icons

            _imageListSmall = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };

            _imageListLarge = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(32, 32) };



            _splitContainer = new SplitContainer

            {

                Dock = DockStyle.Fill,

                SplitterDistance = 300,

                BorderStyle = BorderStyle.FixedSingle,

                BackColor = Color.White

            };

            Controls.Add(_splitContainer);



            // TreeView (Right Panel in RTL)

            _treeView = new TreeView

            {

                Dock = DockStyle.Fill,

                ImageList = _imageListSmall,

                RightToLeft = RightToLeft.Yes,

                RightToLeftLayout = true,

                BackColor = Color.White,

                BorderStyle = BorderStyle.None,

            };

            _treeView.AfterSelect += TreeView_AfterSelect;

            _treeView.BeforeExpand += TreeView_BeforeExpand;



            // ListView (Left Panel in RTL)

            _listView = new ListView

            {

                Dock = DockStyle.Fill,

                View = View.Details,

                SmallImageList = _imageListSmall,

                LargeImageList = _imageListLarge,

                FullRowSelect = true,

                GridLines = true,

                RightToLeft = RightToLeft.Yes,

                RightToLeftLayout = true,

                BackColor = Color.White,

                BorderStyle = BorderStyle.None

            };

            _listView.Columns.Add("الاسم", 350);

            _listView.Columns.Add("الحالة", 150);

            _listView.Columns.Add("تاريخ التعديل", 150);

            _listView.Columns.Add("الحجم", 100);



            _splitContainer.Panel1.Controls.Add(_treeView);

            _splitContainer.Panel2.Controls.Add(_listView);

            _splitContainer.Panel1.Dock = DockStyle.Right;

            _splitContainer.Panel2.Dock = DockStyle.Left;

        }



        /// <summary>
        /// Empties both image lists and puts the drawn folder icon back at the first index of each,
        /// under the key that tree nodes and folder rows refer to.
        /// </summary>
        private void ResetImageLists()
        {
            _imageListSmall.Images.Clear();

            _imageListLarge.Images.Clear();



            // Add a drawn folder icon under the key "folder"
            if (!_imageListSmall.Images.ContainsKey("folder"))
            {
                _imageListSmall.Images.Add("folder", CreateFolderIcon(16));
                // Large icon
                _imageListLarge.Images.Add("folder", CreateFolderIcon(32));
            }
        }

        /// <summary>
        /// Rebuilds the root level of the tree from the configuration. With no sources it shows a
        /// notice and leaves the tree empty.
        /// </summary>
        private void LoadConfiguredPaths()

        {

            _treeView.Nodes.Clear();

            ResetImageLists();



            var sources = _manager.Config.Backup.SourcePaths;

            if (sources == null || sources.Count == 0)

            {

                MessageBox.Show("لم يتم تحديد أي مجلدات للنسخ الاحتياطي في الإعدادات.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);

                return;

            }



            foreach (var source in sources)

            {

                if (Directory.Exists(source.Path))

                {

                    // An empty name falls back to the last path segment, so a source at
                    // C:\Data\Docs is labelled Docs.
                    var node = new TreeNode(string.IsNullOrEmpty(source.Name) ? Path.GetFileName(source.Path) : source.Name)

                    {

                        Tag = source.Path,

                        ImageKey = "folder",

                        SelectedImageKey = "folder"

                    };

                    // The placeholder gives the node an expand handle without reading the disk
                    // yet. TreeView_BeforeExpand recognises it by this exact text.
                    node.Nodes.Add("Loading..."); // Dummy node for lazy loading

                    _treeView.Nodes.Add(node);

                }

                else

                {

                    // A source whose folder does not exist gets a red node with a null Tag, so
                    // expanding and selecting it both do nothing.
                    var node = new TreeNode(source.Name + " (غير موجود)")

                    {

                        Tag = null, // Invalid

                        ForeColor = Color.Red

                    };

                    _treeView.Nodes.Add(node);

                }

            }

        }



        /// <summary>
        /// Fills a node's children only on its first expansion. Once the placeholder is cleared,
        /// the check below fails and later expansions keep the existing children.
        /// </summary>
        private void TreeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)

        {

            if (e.Node == null || e.Node.Tag == null) return;



            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Text == "Loading...")

            {

                e.Node.Nodes.Clear();

                string path = (string)e.Node.Tag;

                try

                {

                    var dirs = Directory.GetDirectories(path);

                    foreach (var dir in dirs)

                    {

                        var dirInfo = new DirectoryInfo(dir);

                        // Folders marked hidden or system are left out of the tree, and LoadFiles
                        // applies the same rule to its folder rows.
                        if ((dirInfo.Attributes & FileAttributes.Hidden) == 0 && (dirInfo.Attributes & FileAttributes.System) == 0)

                        {

                            var childNode = new TreeNode(dirInfo.Name)

                            {

                                Tag = dir,

                                ImageKey = "folder",

                                SelectedImageKey = "folder"

                            };

                            

                            // Check if it has subdirectories to show expand handle

                            if (Directory.GetDirectories(dir).Length > 0)

                            {

                                // Each child gets a placeholder only if it has subfolders of its
                                // own, so empty folders show no expand handle. An exception thrown
                                // by this probe ends the loop, keeping the children already added
                                // and appending an error node.
                                childNode.Nodes.Add("Loading...");

                            }



                            e.Node.Nodes.Add(childNode);

                        }

                    }

                }

                catch (UnauthorizedAccessException)

                {

                    // Error nodes have no Tag, so selecting them leaves the file list unchanged.
                    e.Node.Nodes.Add(new TreeNode("وصول مرفوض") { ForeColor = Color.Red });

                }

                catch (Exception ex) { e.Node.Nodes.Add(new TreeNode(ex.Message) { ForeColor = Color.Red }); }

            }

        }



        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)

        {

            if (e.Node != null && e.Node.Tag != null)

            {

                // Any node that has a path rebuilds the list, including roots and subfolders that
                // have not been expanded.
                LoadFiles((string)e.Node.Tag);

            }

        }



        /// <summary>
        /// Shows the subfolders first and then the files of one folder. On an exception, a message
        /// box appears and the rows added before the failure stay in the list.
        /// </summary>
        private void LoadFiles(string path)

        {

            _listView.Items.Clear();
            // The file icons are made again on every load, so each badge shows the file's current
            // status and the lists hold only this folder's files beside the folder icon.
            ResetImageLists();



            try

            {

                var dirInfo = new DirectoryInfo(path);



                // Load Subdirectories

                foreach (var dir in dirInfo.GetDirectories())

                {

                    if ((dir.Attributes & FileAttributes.Hidden) == 0 && (dir.Attributes & FileAttributes.System) == 0)

                    {

                        // Folder rows refer to the shared "folder" key and leave the size column
                        // blank.
                        var item = new ListViewItem(dir.Name, "folder"); // Use folder icon

                        item.SubItems.Add("مجلد");

                        item.SubItems.Add(dir.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));

                        item.SubItems.Add(""); // No size for folders

                        _listView.Items.Add(item);

                    }

                }



                // Load Files

                foreach (var file in dirInfo.GetFiles())

                {

                    // Determine Status

                    BackupStatus status = _manager.GetFileStatus(file.FullName);

                    

                    // Get specific icon for this file

                    // Using Overlay approach
                    string key = file.FullName; // Unique key per file
                    // Images are keyed by full path and made once per load.
                    if (!_imageListSmall.Images.ContainsKey(key))
                    {
                        // The same full-path key goes into both lists in the same call order, so
                        // the index read from the small list below also picks the matching
                        // 32-pixel image in large icon views.
                        _imageListSmall.Images.Add(key, GetFileIconWithOverlay(file.FullName, status, _imageListSmall.ImageSize.Width));
                        _imageListLarge.Images.Add(key, GetFileIconWithOverlay(file.FullName, status, _imageListLarge.ImageSize.Width));
                    }

                    int imageIndex = _imageListSmall.Images.IndexOfKey(key);

                    

                    var fileItem = new ListViewItem(file.Name, imageIndex);

                    

                    // Status Text and Color
                    string statusText = "غير معروف";
                    // A status not listed here keeps the default text and the list's default
                    // colour.
                    switch (status)
                    {
                        case BackupStatus.Synced: statusText = "✅ تم النسخ"; fileItem.ForeColor = Color.DarkGreen; break;
                        case BackupStatus.Modified: statusText = "⚠\uFE0F معدل"; fileItem.ForeColor = Color.DarkOrange; break;
                        case BackupStatus.Pending: statusText = "⏳ قيد الانتظار"; fileItem.ForeColor = Color.Blue; break;
                        case BackupStatus.Error: statusText = "❌ خطأ"; fileItem.ForeColor = Color.Red; break;
                        case BackupStatus.NotTracked: statusText = "⚪ غير متبع"; fileItem.ForeColor = Color.Gray; break;
                    }

                    // Sub-items follow the column order set in InitializeComponent: status,
                    // modified time, size.
                    fileItem.SubItems.Add(statusText);
                    fileItem.SubItems.Add(file.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                    fileItem.SubItems.Add(BackupManager.FormatFileSize(file.Length));

                    _listView.Items.Add(fileItem);
                }
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("لا تملك صلاحية الوصول لهذا المجلد.", "وصول مرفوض", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Draws a folder body with a tab on a transparent bitmap. Sizes up to 16 use 16-pixel
        /// coordinates, and any larger size uses fixed 32-pixel coordinates. The outline is one
        /// pixel narrower than the fill because DrawRectangle covers width plus one pixel.
        /// </summary>
        private Bitmap CreateFolderIcon(int size = 16)
        {
            var bmp = new Bitmap(size, size);
            using (var gfx = Graphics.FromImage(bmp))
            {
                gfx.Clear(Color.Transparent);
                gfx.SmoothingMode = SmoothingMode.AntiAlias;
                
                // Draw folder shape
                using var folderBrush = new SolidBrush(Color.FromArgb(255, 230, 180, 80)); // Folder Yellow
                using var folderPen = new Pen(Color.FromArgb(200, 180, 130, 50), 1);

                if (size <= 16)
                {
                    gfx.FillRectangle(folderBrush, 1, 3, 14, 11);
                    gfx.DrawRectangle(folderPen, 1, 3, 13, 10);
                    gfx.FillRectangle(folderBrush, 1, 1, 6, 4);
                } 
                else 
                {
                     gfx.FillRectangle(folderBrush, 2, 6, 28, 22);
                     gfx.DrawRectangle(folderPen, 2, 6, 27, 21);
                     gfx.FillRectangle(folderBrush, 2, 2, 12, 8);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns. An untracked file gets the base icon as it
        /// is, and every other status gets a copy with a round badge in the bottom-right corner.
        /// </summary>
        private Bitmap GetFileIconWithOverlay(string path, BackupStatus status, int targetSize)
        {
            // 1. Get Base Icon
            Bitmap baseIcon;
             try
            {
                // The enum value is 0 for SMALL, 1 for LARGE
                ShellIcon.IconSize size = targetSize > 16 ? ShellIcon.IconSize.Large : ShellIcon.IconSize.Small;
                baseIcon = ShellIcon.GetFileIcon(path, size);
            }
            catch
            {
                 // Fallback
                baseIcon = new Bitmap(targetSize, targetSize);
                using (var g = Graphics.FromImage(baseIcon))
                {
                    // The fallback is a page outline inset 4 pixels at the sides and 2 at the top
                    // and bottom. At 16 pixels that is an 8 by 12 box at (4,2).
                    g.FillRectangle(Brushes.White, 4, 2, targetSize-8, targetSize-4);
                    g.DrawRectangle(Pens.Black, 4, 2, targetSize-8, targetSize-4);
                }
            }

            // For every other status the base icon is copied onto a fresh bitmap and then
            // disposed, so either way only one bitmap reaches the caller.
            if (status == BackupStatus.NotTracked) return baseIcon;
            // 2. Draw Overlay
            // Clone base icon to modify
            var overlayIcon = new Bitmap(baseIcon.Width, baseIcon.Height);
            using (var g = Graphics.FromImage(overlayIcon))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawImage(baseIcon, 0, 0, baseIcon.Width, baseIcon.Height);

                // Define Overlay Graphics
                 Color overlayColor = Color.Transparent;
                string iconText = "";

                switch (status)
                {
                    case BackupStatus.Synced:
                        overlayColor = Color.LimeGreen;
                        iconText = "✔"; // Unicode works, or draw shape
                        break;
                    case BackupStatus.Modified:
                        overlayColor = Color.Orange;
                        iconText = "!";
                        break;
                    case BackupStatus.Pending:
                        overlayColor = Color.DodgerBlue;
                        iconText = "⧖";
                        break;
                    case BackupStatus.Error:
                        overlayColor =  Color.Red;
                        iconText = "X";
                        break;
                }

                // A status without a case above leaves the text empty, so the copy is returned
                // with no badge.
                if (iconText != "")
                {
                    // Calculate overlay position (bottom right)
                    int badgeSize = (int)(baseIcon.Width * 0.45); // 45% of icon width
                    // With a 45% badge, a 16-pixel icon gets a 7-pixel badge at (9,9), and a
                    // 32-pixel icon gets a 14-pixel badge at (18,18). The shadow, offset by one
                    // pixel, is clipped at the edge.
                    int badgeX = overlayIcon.Width - badgeSize; // Right edge
                    int badgeY = overlayIcon.Height - badgeSize; // Bottom edge

                    // Draw Shadow
                    using (var shadow = new SolidBrush(Color.FromArgb(100, 0, 0, 0)))
                        g.FillEllipse(shadow, badgeX + 1, badgeY + 1, badgeSize, badgeSize);
                    
                    // Draw Badge Background
                    using (var brush = new SolidBrush(overlayColor))
                    {
                        g.FillEllipse(brush, badgeX, badgeY, badgeSize, badgeSize);
                    }
                    // Draw White Border
                    using (var pen = new Pen(Color.White, 1.5f))
                    {
                        g.DrawEllipse(pen, badgeX, badgeY, badgeSize, badgeSize);
                    }

                    // Draw Symbol
                     using (var font = new Font("Arial", badgeSize * 0.6f, FontStyle.Bold))
                    {
                        // Centres the symbol by its measured size. The font is 60% of the badge,
                        // so 4.2 points on a 7-pixel badge and 8.4 points on a 14-pixel one.
                        var textSize = g.MeasureString(iconText, font);
                        float textX = badgeX + (badgeSize - textSize.Width) / 2;
                        float textY = badgeY + (badgeSize - textSize.Height) / 2;
                        
                        // Draw symbol centered
                        g.DrawString(iconText, font, Brushes.White, textX, textY);
                    }
                }
            }
            baseIcon.Dispose();

            return overlayIcon;
        }
    }

    /// <summary>
    /// Turns a file's associated icon into a bitmap of 16 or 32 pixels.
    /// </summary>
    public static class ShellIcon
    {
        // Simplified wrapper for System.Drawing.Icon extraction
        public static Bitmap GetFileIcon(string path, IconSize size)
        {
            try
            {
                // Any failure in extraction or conversion is swallowed and leads to the fallback
                // below, so the caller always receives a bitmap.
                using (Icon icon = Icon.ExtractAssociatedIcon(path))
                {
                    if (icon != null)
                    {
                        int target = size == IconSize.Large ? 32 : 16;
                        using (var full = icon.ToBitmap())
                            return new Bitmap(full, new Size(target, target));
                    }
                }
            }
            catch (Exception) { }

            // Final Fallback
            int s = size == IconSize.Large ? 32 : 16;
            // The fallback is a light gray square with a question mark, sized like the requested
            // icon.
            var bmp = new Bitmap(s, s);
            using (var g = Graphics.FromImage(bmp))
            {
                g.FillRectangle(Brushes.LightGray, 0, 0, s, s);
                g.DrawString("?", new Font("Arial", s * 0.5f, FontStyle.Bold), Brushes.Black, 1, 1);
            }
            return bmp;
        }

        /// <summary>
        /// Small maps to 16 pixels and Large to 32, in both the extraction and the fallback.
        /// </summary>
        public enum IconSize { Small, Large }
    }
}
