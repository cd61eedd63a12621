using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;

/// <summary>
/// Displays the thumb images in a user control called <see cref="FenroMex.Thumbs"/>.
/// </summary>
namespace FenroMex
{
	/// <summary>
	/// The thumb display area of the EvveDexWebCtrl Or EvveDexWebCtrl View
	/// </summary>
	[ComVisible(false)]
	public class Thumbs : System.Windows.Forms.ListView
	{
		/// <summary>
		/// Set while the generator thread runs and cleared by the thread itself when its queue is
		/// empty.
		/// </summary>
		private Thread generatorThread;
		private Content _SelectedThumb;
		private ImageList _ImageList = new ImageList();
		private List<Content> _ThumbList = new List<Content>();
		/// <summary>
		/// Pending thumbnails, shared with the generator thread; every access goes through
		/// threadListLock.
		/// </summary>
		private List<Content> threadList = new List<Content>();
		private object threadListLock = new object();
		private int virtualStartIndex = -1;
		private int virtualEndIndex = -1;
		private int _SelectedThumbIdx = -1;
		private List<int> selectionOrder = new List<int>();
		private static Size _ThumbSize = new Size(100, 140);

		/// <summary>
		/// Create a thumb display control
		/// </summary>
		public Thumbs()
		{
			this.BackColor = SystemColors.ControlDark;
			// In virtual mode the items come from RetrieveVirtualItem and VirtualListSize must
			// track _ThumbList.Count.
			this.VirtualMode = true;
			this.View = View.LargeIcon;
			this.HideSelection = false;
			this.MultiSelect = true;
			this.ResizeRedraw = true;

			this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

			this.SetStyle(ControlStyles.EnableNotifyMessage, true);
			this.Clear();
			this.CacheVirtualItems += new CacheVirtualItemsEventHandler(Thumbs_CacheVirtualItems);
			this.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(Thumbs_RetrieveVirtualItem);
			this.SelectedIndexChanged += new EventHandler(Thumbs_SelectedIndexChanged);
			this.VirtualItemsSelectionRangeChanged += new ListViewVirtualItemsSelectionRangeChangedEventHandler(Thumbs_VirtualItemsSelectionRangeChanged);
			this.OwnerDraw = true;
			this.DrawItem += new DrawListViewItemEventHandler(Thumbs_DrawItem);
		}

		void Thumbs_DrawItem(object sender, DrawListViewItemEventArgs e)
		{
			// The default item is drawn first; a first page then gets a 10-pixel triangle in its
			// upper left corner.
			// The list would draw its default after this handler, over the triangle, so the item is
			// drawn here as the default draws it: the thumbnail, then the text, highlighted when selected.
			e.DrawDefault = false;
			Rectangle label = e.Item.GetBounds(ItemBoundsPortion.Label);
			LargeImageList.Draw(e.Graphics, e.Item.GetBounds(ItemBoundsPortion.Icon).Location, e.Item.ImageIndex);
			if (e.Item.Selected) e.Graphics.FillRectangle(SystemBrushes.Highlight, label);
			TextRenderer.DrawText(e.Graphics, e.Item.Text, Font, label, e.Item.Selected ? SystemColors.HighlightText : ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
			Content c = this.GetThumb(e.Item.Index);
			if (c != null)
			{
				if (c.IsFirstPage()) {
					using (System.Drawing.SolidBrush b = new SolidBrush(Color.DimGray))
					{
						// rect for triangle display
						Rectangle itemrect = e.Bounds;
						itemrect.Inflate(-1, -1);
						itemrect.Width = 10;
						itemrect.Height = 10;
						// upper left triangle
						Point p1 = new Point(itemrect.Left, itemrect.Top);
						Point p2 = new Point(itemrect.Right, itemrect.Top);
						Point p3 = new Point(itemrect.Left, itemrect.Bottom);
						e.Graphics.FillPolygon(b, new Point[] { p1, p2, p3 });
					}
				}
			}
		}
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				// Composited painting plus the erase filter below reduce flicker while thumbnails
				// arrive.
				cp.ExStyle = cp.ExStyle | 0x02000000; // WS_EX_COMPOSITED
				return cp;
			}
		}

		/// <summary>
		/// Override to filter notification messages.
		/// </summary>
		/// <param name="m">A <see cref="Message"/> marking the window message to process.</param>
		/// <remarks>
		/// <para>We allow the regular processing or base class processing of any message which does not equal <b>WM_ERASEBKGND</b>.
		/// </para>
		/// </remarks>
		protected override void OnNotifyMessage(Message m)
		{
			if (0x0014 != m.Msg) // WM_ERASEBKGND
				base.OnNotifyMessage(m);
		}
		/// <summary>
		/// Gets or sets the size of the thumbnails in pixels.
		/// </summary>
		/// <value>The size is specified by a structure of type <b>Size</b>.</value>
		public static Size ThumbSize { get { return _ThumbSize; } set { _ThumbSize = value; } }
		/// <summary>
		/// Gets the thumbnail image given an index.
		/// </summary>
		/// <param name="i">
		/// The 0 based index into the list of thumbnails.
		/// </param>
		/// <returns>An <see cref="Image"/> object</returns>
		public Image GetThumbBitmap(int i)
		{
			if (i < 0)
				return null;
			if (i >= this._ImageList.Images.Count)
				return null;
			return this._ImageList.Images[i];
		}
		/// <summary>
		/// Clears the list of thumbnails.
		/// </summary>
		public new void Clear()
		{
			lock (threadListLock)
			{
				threadList.Clear();
			}
			this._SelectedThumbIdx = -1;
			this.selectionOrder.Clear();
			this._SelectedThumb = null;
			Bitmap emptyBmp;

			// Only thumbnail files inside the VW temp folder are deleted; other files are left
			// alone and delete failures are ignored.
			string path = Path.Combine(Utils.GetTempPath(), "VW");
			foreach (Content c in _ThumbList)
			{
				if (c.Filename != null && c.Filename.StartsWith(path))
					try
					{
						File.Delete(c.Filename);
					}
					catch
					{

					}
			}
			// The list size drops to 0 before the images are disposed so the control never asks
			// for an item whose image is gone.
			this.VirtualListSize = 0;
			// Mono's ListView throws on Items.Clear in virtual mode; at size 0 there is nothing to clear.
			if (!this.VirtualMode)
				base.Clear();
			this._ThumbList.Clear();
			for (int i = 0; i < _ImageList.Images.Count; i++)
				_ImageList.Images[i].Dispose();
			_ImageList.Images.Clear();
			_ImageList.ImageSize = _ThumbSize;
			emptyBmp = ThumbsImage.CreateEmptyBitmap(_ThumbSize);
			// Image index 0 is always this placeholder; a Content with ImageIndex below 1 has no
			// thumbnail yet.
			this._ImageList.Images.Add(emptyBmp, Color.Transparent);	// add an empty index 0 - used when thumb not loaded yet
			this.LargeImageList = _ImageList;
			this.VirtualListSize = this._ThumbList.Count;
		}

		/// <summary>
		/// Adds a new <see cref="Content"/> thumbnail.
		/// </summary>
		/// <param name="content">
		/// The thumb to add.
		/// </param>
		public void AddThumb(Content content)
		{
			_ThumbList.Add(content);
			this.VirtualListSize = _ThumbList.Count;
			lock (threadListLock)
			{
				this.threadList.Add(content);
			}
			this.StartThread();
		}
		/// <summary>
		/// Replaces the thumbnail image at an index.
		/// </summary>
		/// <param name="content">
		/// A <see cref="Content"/> object.
		/// </param>
		public void ReplaceThumbImage(Content content)
		{
			// Index 0 is the shared placeholder and is never replaced.
			if (content.ImageIndex > 0)
			{
				_ImageList.Images[content.ImageIndex].Dispose();
				_ImageList.Images[content.ImageIndex] = ThumbsImage.CreateThumbBitmapLEAD(content, _ThumbSize, null);
				this.Refresh();
			}
		}
		/// <summary>
		/// Gets the number of thumbs currently in the list.
		/// </summary>
		public int Count
		{
			get
			{
				return this._ThumbList.Count;
			}
		}
		/// <summary>
		/// Gets a <see cref="Content"/> object given an index.
		/// </summary>
		/// <param name="idx">
		/// The 0 based index into the list.
		/// </param>
		/// <returns>
		/// A <see cref="Content"/> object which represents the selected page.
		/// </returns>
		public Content GetThumb(int idx)
		{
			if (idx >= 0 && idx < _ThumbList.Count)
				return _ThumbList[idx];
			return null;
		}


		/// <summary>
		/// Starts the background thread which generates the thumbnail images.
		/// </summary>
		private void StartThread()
		{
			if (generatorThread != null)
				return;
			// Only one generator thread exists at a time; later AddThumb calls just extend the
			// queue it is draining.
			generatorThread = new Thread(new ParameterizedThreadStart(this.GetThumbImages));
			generatorThread.IsBackground = true;
			generatorThread.Priority = ThreadPriority.BelowNormal;
			generatorThread.Start();
		}
		/// <summary>
		/// Generates the thumbnails in a separate thread.
		/// </summary>
		/// <param name="obj">Not used</param>
		/// <remarks>
		/// This part of the code runs in separate thread. The main purpose is
		/// to generate all thumbnail images in the background. This method is 
		/// started with calling <b>StartThread</b> and is terminated when all thumbnails images 
		/// are completed.
		/// <para>This version of ThumbsImage Create Thumb bitmap in LEADTOOLS.</para>
		/// </remarks>
		private void GetThumbImages(object obj)
		{
			Content content;
			do
			{
				content = null;
				lock (threadListLock)
				{
					if (threadList.Count > 0)
					{
						content = threadList[0];
						threadList.RemoveAt(0);
					}
					// The thread clears its own reference under the lock, so an item added after this
					// empty check starts a new thread.
					else
						generatorThread = null;

				}
				if (content != null)
				{
					// Items whose thumbnail already exists are skipped when re-queued.
					if (content.ImageIndex < 1)
						ThumbsImage.CreateThumbBitmapLEAD(content, _ThumbSize, new ThumbsImage.OnNewThumbDelegate(NewThumb));
				}
			} while (content != null);
		}
		/// <summary>
		/// Adds the new thumb
		/// </summary>
		/// <param name="content">
		/// The content object the thumb was created for.
		/// </param>
		/// <param name="newContent">
		/// The new content object that was added, or null.
		/// </param>
		/// <param name="bmp">
		/// The bitmap.
		/// </param>
		/// <returns>
		/// <b>true</b>, or <b>false</b> when the control is closed
		/// </returns>
		private bool NewThumb(Content content, Content newContent, Bitmap bmp)
		{
			// The image list is filled on the UI thread: Mono's ImageList mixes up indices when the
			// generator thread adds while the UI thread reads it.
			if (this.InvokeRequired)
			{
				try
				{
					return (bool)this.Invoke(new ThumbsImage.OnNewThumbDelegate(this.NewThumb), new object[] { content, newContent, bmp });
				}
				catch (InvalidOperationException)
				{
					// the control is closed (its window is gone) while the generator still runs
					return false;
				}
			}
			if (newContent == null)
			{
				// A thumbnail may belong to the given content or to a new Content the generator
				// produced, and the index is stored on whichever one it is.
				content.ImageIndex = _ImageList.Images.Add(bmp, Color.Transparent);
				this.RefreshThumb(content);
			}

			else
			{
				newContent.ImageIndex = _ImageList.Images.Add(bmp, Color.Transparent);
				this.RefreshThumb(newContent);
			}
			// The queue count is read without the lock, so the progress value is approximate.
			this.OnThumbProgressEvent(content, threadList.Count, _ThumbList.Count);
			return true;
		}
		private delegate bool RefreshDelegate(Content content);
		/// <summary>
		/// Tell the parent ListView to repaint a given <see cref="Content"/>.
		/// </summary>
		/// <param name="content">
		/// The page to repaint.
		/// </param>
		/// <returns>
		/// false if error/not available.
		/// </returns>
		private bool RefreshThumb(Content content)
		{
			try
			{
				if (this.IsDisposed)
					return false;
				if (this.InvokeRequired)
				{
					// Calls from the generator thread are marshalled onto the UI thread, which
					// blocks the generator until the repaint is done.
					return (bool)this.Invoke(new RefreshDelegate(this.RefreshThumb), new object[] { content });
				}
				if (this.IsDisposed)
					return false;
				// Also runs each time a thumbnail arrives, so the list size stays in step with
				// AddThumb calls.
				VirtualListSize = _ThumbList.Count;
				int idx = _ThumbList.IndexOf(content);
				if (idx < 0)
					return false;
				if (idx >= VirtualListSize)
					return false;
				// The first thumbnail to arrive selects page 0 when nothing is selected yet.
				if (SelectedThumb == null)
					SelectThumb(0);

				// Only visible items are redrawn; others pick up their image when they scroll into
				// view.
				if (Rectangle.Intersect(this.GetItemRect(idx), this.DisplayRectangle) != Rectangle.Empty)
				{

					this.RedrawItems(idx, idx, false);
				}
			}
			catch (InvalidAsynchronousStateException)
			{/* if form is closed and thread running. 
					there is no message loop that closes that thread because some of the operations are still running on the background,
					they are trying to invoke on the main window to update the listview but it's closed or in the process of closing, so they get the error.
					just catch the erro and return false to stop the background process.
					*/

				return false;
			}
			return true;
		}
		/// <summary>
		/// Event handler which is called when a set of thumbs is cached.
		/// </summary>
		/// <param name="sender">
		/// The list view control.
		/// </param>
		/// <param name="e">
		/// A <see cref="CacheVirtualItemsEventArgs"/> which has the start and end indices.
		/// </param>
		private void Thumbs_CacheVirtualItems(object sender, CacheVirtualItemsEventArgs e)
		{
			lock (threadListLock)
			{
				try
				{
					virtualStartIndex = -1;
					virtualEndIndex = -1;
					// Walking from end to start and inserting each at the front leaves the visible
					// range queued in page order.
					for (int i = e.EndIndex; i >= e.StartIndex; i--)
					{
						Content c = _ThumbList[i];
						if (c.ImageIndex < 1)
						{
							int x = threadList.IndexOf(c);
							if (x >= 0)
								threadList.RemoveAt(x);		// remove it from its old position
							threadList.Insert(0, c);		// put it in the begining of the list
							virtualStartIndex = e.StartIndex;
							virtualEndIndex = e.EndIndex;
						}
					}
				}

				catch
				{
					throw;
				}
			}
		}
		/// <summary>
		/// Event handler called by the list view control when we need to repaint an item.
		/// </summary>
		/// <param name="sender">
		/// The list view object.
		/// </param>
		/// <param name="e">
		/// A <see cref="RetrieveVirtualItemEventArgs"/> object to update with the new item.
		/// </param>
		/// <remarks>
		/// The list view control only displays a few of the of thumbs in the list,
		/// so this method is called as it scrolls.
		/// </remarks>
		private void Thumbs_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
		{
			Content c = null;
			if (e.ItemIndex >= 0 && e.ItemIndex < _ThumbList.Count)
				c = _ThumbList[e.ItemIndex];
			e.Item = new ListViewItem();
			e.Item.Text = String.Format("Page {0}/{1}", e.ItemIndex + 1, _ThumbList.Count);
			e.Item.ImageIndex = 0;
			if (c != null)
			{
				e.Item.Text = c.GetDisplayText();
				if (c.ImageIndex > 0)
					e.Item.ImageIndex = c.ImageIndex;
			}
		}
		/// <summary>
		/// Gets a reference to the last selected thumb
		/// </summary>
		public Content SelectedThumb
		{
			get
			{
				return this._SelectedThumb;
			}
		}
		/// <summary>
		/// Gets the last selected thumb index.
		/// </summary>
		public int SelectedThumbIdx
		{
			get
			{
				return this._SelectedThumbIdx;
			}
		}
		/// <summary>
		/// This event is fired when a thumb is selected.
		/// </summary>
		public event OnThumbSelectDelegate OnThumbSelect;
		/// <summary>
		/// This delegate is called when a thumb is selected.
		/// </summary>
		public delegate void OnThumbSelectDelegate(Content content);

		private void TrackSelectionChange(ListView lb, List<int> selection)
		{
			// get a list of all currently selected items
			var sel = lb.SelectedIndices;

			// add any items to our list that weren't already in it
			// since last change
			foreach (int s in sel)
			{
				if (!selection.Contains(s))
				{
					selection.Add(s);
				}
			}

			//remove any items from our list that aren't selected now.  
			var copySelection = new List<int>(selection);
			foreach (int s in copySelection)
			{
				if (!sel.Contains(s))
				{
					selection.Remove(s);
				}
			}
			if(selectionOrder.Count > 0)
			{
				// The most recently added selected index becomes the current thumb.
				_SelectedThumbIdx = selectionOrder.Last();//take the last value of the list
				_SelectedThumb = _ThumbList[_SelectedThumbIdx];
			}

			else
			{
				_SelectedThumbIdx = -1;
				_SelectedThumb = null;
			}
			
			// Clearing the selection raises no event.
			if(_SelectedThumb!= null)
	
				OnThumbSelect?.Invoke(_SelectedThumb);
		}

		private void Thumbs_SelectedIndexChanged(object sender, EventArgs e)
		{
			TrackSelectionChange((ListView)sender, selectionOrder);
		}

		private void Thumbs_VirtualItemsSelectionRangeChanged(object sender, ListViewVirtualItemsSelectionRangeChangedEventArgs e)
		{
			TrackSelectionChange((ListView)sender, selectionOrder);
		}


		/// <summary>
		/// Selects a thumbnail.
		/// </summary>
		/// <param name="idx">
		/// The thumb to select.
		/// </param>
		public Content SelectThumb(int idx)
		{

			// Items.Count in virtual mode equals VirtualListSize.
			if (idx >= this.Items.Count)
				return null;
			if (idx < 0)
				return null;
			// Selecting one item drops any existing multi-selection first.
			this.SelectedIndices.Clear();
			ListViewItem item = this.Items[idx];

			// This will make sure the item is visible in the viewport (the list's call: Mono's virtual
			// item does not scroll)
			this.EnsureVisible(idx);
			item.Selected = true;
			item.Focused = true;

			return this._ThumbList[idx];
		}
		public event OnThumbProgressDelegate OnThumbProgress;
		/// <summary>
		/// This event shall get called by this thms objact each time a thumbnail has been created. 
		/// THe event will report the current index and the count of created thumbnails.
		/// When current index equals total then the creation of the thumbnails has completed.
		/// </summary>
		public delegate void OnThumbProgressDelegate(Content content, int current, int total);
		private void OnThumbProgressEvent(Content content, int current, int total)
		{
			try
			{
				if (this.OnThumbProgress != null)
				{
					if (this.InvokeRequired)
					{
						// The handler always runs on the UI thread; exceptions from it are
						// swallowed.
						this.Invoke(new OnThumbProgressDelegate(this.OnThumbProgressEvent), new object[] { content, current, total });
					}
					else
					{
						this.OnThumbProgress(content, current, total);
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Scroll the view so the selected page is in view
		/// </summary>
		public void ScrollSelectedIntoView()
		{
			if (this.SelectedThumbIdx >= 0 && this.SelectedThumbIdx < this.Items.Count)
			{
				var item = this.Items[this.SelectedThumbIdx];
				if (item != null)
					this.EnsureVisible(this.SelectedThumbIdx);
			}
		}

		/// <summary>
		/// Gets all <see cref="Content"/> object.
		/// </summary>
		/// <returns>A List containing  references to all <see cref="Content"/> objects in the view.</returns>
		public List<Content> GetAllContents()
		{
			return new List<Content>(this._ThumbList);
		}

		/// <summary>
		/// Gets all selected <see cref="Content"/> object.
		/// </summary>
		/// <returns>A List containing  references to all selected <see cref="Content"/> objects in the view.</returns>
		public List<Content> GetSelectedContents()
		{
			List<Content> list = new List<Content>();
			// Results follow the selection order of the control's indices, not the order of
			// selection by the user.
			for (int i = 0; i < this.SelectedIndices.Count; i++)
				list.Add(this._ThumbList[this.SelectedIndices[i]]);
			return list;
		}
	}
}
