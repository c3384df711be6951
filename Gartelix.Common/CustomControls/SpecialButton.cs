/*
 * Draws a clickable, focusable button from four caller-supplied images and fills its LabelText
 * centred on top as a text path. OnPaint picks the image from the Enabled flag and the current
 * ButtonState. Mouse and focus overrides move ButtonState between Normal, Hover and Selected, and
 * every state or image setter calls Invalidate so OnPaint redraws. These handlers leave a Disabled
 * ButtonState as it is, and OnEnabledChanged swaps the cursor and repaints. Images must be
 * assigned before the first paint, because OnPaint reads them without a null check; any exception
 * there is logged and the rest of that paint is skipped.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Drawing.Drawing2D;


namespace Gartelix.Common.CustomControls
{
	/// <summary>
	/// Derives from ScrollableControl rather than Button, so every visual comes from OnPaint below,
	/// while clicks still raise Click through base.OnClick.
	/// </summary>
	public class SpecialButton : System.Windows.Forms.ScrollableControl
	{
        private Image _mSelectedImage;
        /// <summary>
        /// Each image setter calls Invalidate so the new image shows on the next paint.
        /// </summary>
        public Image SelectedImage 
        {
            get { return _mSelectedImage; }
            set { _mSelectedImage = value; Invalidate (); }
        }

        /// <summary>
        /// The image fields are declared in a different order from their properties; match each
        /// property to its field by its getter, e.g. NormalImage reads _mNormalImage.
        /// </summary>
        private Image _mHoverImage;
        public Image NormalImage
        {
            get { return _mNormalImage; }
            set { _mNormalImage = value; Invalidate(); }
        }

        private Image _mDisabledImage;
        public Image DisabledImage
        {
            get { return _mDisabledImage; }
            set { _mDisabledImage = value; Invalidate(); }
        }
        
        private Image _mNormalImage;
        public Image HoverImage
        {
            get { return _mHoverImage; }
            set { _mHoverImage = value; Invalidate (); }
        }

        /// <summary>
        /// OnPaint reads this only while Enabled is true; when disabled, the disabled image is
        /// drawn whatever this holds.
        /// </summary>
        private SpecialButtonState _buttonState;
        #region TOGGLE
        private bool _checkState;
        /// <summary>
        /// Repaints on change; OnPaint itself does not read this value.
        /// </summary>
        public bool CheckState
        {
            get { return _checkState; }
            set { _checkState = value; Invalidate(); }
        }
        #endregion

        public SpecialButtonState ButtonState
        {
            get { return _buttonState; }
            set { _buttonState = value; Invalidate(); }
        }

        private Control _activeControl;
        /// <summary>
        /// Holds a reference only; unlike the other properties, setting it does not call
        /// Invalidate.
        /// </summary>
        public Control ActiveControl
        {
            get { return _activeControl; }
            set { _activeControl = value; }
        }

        /// <summary>
        /// Starts empty, so a button with no assigned label draws only its image.
        /// </summary>
        private string _text = string.Empty;
        public string LabelText
        {
            get { return _text; }
            set { _text = value; Invalidate(); }
        }

        /// <summary>
        /// Colour used to fill the label while Enabled is false; ForeColor is used otherwise.
        /// </summary>
        private Color _disabledForeColor = Color.WhiteSmoke;
        public Color DisabledForeColor
        {
            get { return _disabledForeColor; }
            set { _disabledForeColor = value; Invalidate(); }
        }

		/// <summary>
		/// The styles make the control draw itself double-buffered without a separate background
		/// erase, and repaint on every resize because the images stretch to the control's size.
		/// TabStop lets it take keyboard focus, which drives the focus handlers.
		/// </summary>
		public SpecialButton()
		{
			InitializeComponent();
            TabStop = true;

            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);

            // Applies the styles just set to the underlying window.
            this.UpdateStyles();

            this.Cursor = Cursors.Hand;

            LoadImages ();
        }

        /// <summary>
        /// The condition reduces to "not Disabled", since Selected already differs from Disabled.
        /// Focus therefore turns Normal or Selected into Hover and leaves Disabled untouched.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);

            if (this.ButtonState != SpecialButtonState.Disabled ||
                (this.ButtonState == SpecialButtonState.Selected && !this.CheckState))
            {
                this.ButtonState = SpecialButtonState.Hover;
            }
        }

        /// <summary>
        /// Uses the same condition as OnGotFocus: any non-Disabled state, including Selected, falls
        /// back to Normal when focus leaves.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);

            if (this.ButtonState != SpecialButtonState.Disabled ||
                (this.ButtonState == SpecialButtonState.Selected && !this.CheckState))
            {
                this.ButtonState = SpecialButtonState.Normal;
            }
        }

        /// <summary>
        /// Adds itself to the container first, so disposing the container disposes this button. It
        /// repeats the other constructor's style setup but does not set TabStop.
        /// </summary>
        public SpecialButton(System.ComponentModel.IContainer container)
        {
            container.Add(this);

            InitializeComponent();

            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);

            this.UpdateStyles();

            this.Cursor = Cursors.Hand;

            LoadImages();
        }
        
        private void LoadImages ()
        {
        }

        /// <summary>
        /// OnMouseHover fires after the pointer rests a moment rather than on entry, so the hover
        /// image appears with a short delay.
        /// </summary>
        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);
            if (this.ButtonState != SpecialButtonState.Disabled || 
                (this.ButtonState == SpecialButtonState.Selected && !this.CheckState))
            {
                ButtonState = SpecialButtonState.Hover;
            }
        }
		
		/// <summary>
		/// Leaving returns any non-Disabled state to Normal, so a press dragged off the control
		/// loses its Selected look.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			if (this.ButtonState != SpecialButtonState.Disabled ||
                (this.ButtonState == SpecialButtonState.Selected && !this.CheckState))
            {
                ButtonState = SpecialButtonState.Normal;
            }
        }

        protected override void OnClick (EventArgs e)
        {
            base.OnClick (e);
        }

        /// <summary>
        /// Pressing shows the selected image. The release in OnMouseUp returns to Normal, not
        /// Hover, even while the pointer is still over the button.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown (e);

            if (this.ButtonState != SpecialButtonState.Disabled)
            {
                ButtonState = SpecialButtonState.Selected;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp (e);
            if (this.ButtonState != SpecialButtonState.Disabled)
            {
                ButtonState = SpecialButtonState.Normal;
            }
        }

        /// <summary>
        /// Stretches the chosen image from its full source rectangle over the full Width x Height
        /// client area, then fills the label as a path centred both ways. With Enabled false, the
        /// disabled image and DisabledForeColor are used regardless of ButtonState.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            try
            {
                e.Graphics.PixelOffsetMode = PixelOffsetMode.Default;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
                // Bicubic interpolation smooths the stretch when the image size differs from the
                // control size.
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                if (!this.Enabled)
                {
                    e.Graphics.DrawImage(_mDisabledImage, new Rectangle(0, 0, Width, Height), new Rectangle(0, 0, _mDisabledImage.Width, _mDisabledImage.Height), GraphicsUnit.Pixel);
                }
                else
                {
                    // If the image for the current state is null, reading its Width throws; the
                    // catch logs this, and no label is drawn for that paint.
                    switch (ButtonState)
                    {
                        case SpecialButtonState.Normal:
                            e.Graphics.DrawImage(_mNormalImage, new Rectangle(0, 0, Width, Height), new Rectangle(0, 0, _mNormalImage.Width, _mNormalImage.Height), GraphicsUnit.Pixel);
                            break;
                        case SpecialButtonState.Hover:
                            e.Graphics.DrawImage(_mHoverImage, new Rectangle(0, 0, Width, Height), new Rectangle(0, 0, _mHoverImage.Width, _mHoverImage.Height), GraphicsUnit.Pixel);
                            break;
                        case SpecialButtonState.Selected:
                            e.Graphics.DrawImage(_mSelectedImage, new Rectangle(0, 0, Width, Height), new Rectangle(0, 0, _mSelectedImage.Width, _mSelectedImage.Height), GraphicsUnit.Pixel);
                            break;
                        case SpecialButtonState.Disabled:
                            e.Graphics.DrawImage(_mDisabledImage, new Rectangle(0, 0, Width, Height), new Rectangle(0, 0, _mDisabledImage.Width, _mDisabledImage.Height), GraphicsUnit.Pixel);
                            break;
                        default:
                            break;
                    }
                }

                // Centres the label in both directions within the whole client rectangle; with no
                // trimming, long text is not shortened with an ellipsis.
                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.None;

                if (!this.Enabled)
                {
                    Brush labelBrush = new SolidBrush(DisabledForeColor);
                    FontFamily fontFam = Font.FontFamily;
                    int fontStyle = (int) Font.Style;
                    // The size is truncated to a whole number, e.g. a font size of 8.25 is passed
                    // as 8.
                    int fontSize = (int) Font.Size;
                    GraphicsPath textPath = new GraphicsPath(FillMode.Winding);
                    // Because the text becomes a filled path, its edges follow SmoothingMode
                    // rather than the TextRenderingHint set above.
                    textPath.AddString(LabelText, fontFam, fontStyle, fontSize, new Rectangle(0, 0, this.Width, this.Height), sf);
                    e.Graphics.FillPath(labelBrush, textPath);
                    labelBrush.Dispose();
                    textPath.Dispose();
                }
                else
                {
                    Brush labelBrush = new SolidBrush(this.ForeColor);
                    FontFamily fontFam = Font.FontFamily;
                    int fontStyle = (int) Font.Style;
                    int fontSize = (int) Font.Size;
                    GraphicsPath textPath = new GraphicsPath(FillMode.Winding);
                    textPath.AddString(this.LabelText, fontFam, fontStyle, fontSize, new Rectangle(0, 0, this.Width, this.Height), sf);
                    e.Graphics.FillPath(labelBrush, textPath);
                    labelBrush.Dispose();
                    textPath.Dispose();
                }

                sf.Dispose();
            }
            catch (Exception ex)
            {
                // Any drawing exception is logged and swallowed, so it does not propagate out of
                // the paint cycle.
                DBG.ERROR(ex.ToString());
            }
        }

        /// <summary>
        /// The hand cursor shows only while enabled. Invalidate is needed because OnPaint chooses
        /// the disabled image from Enabled, and no ButtonState setter runs here to repaint.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (this.Enabled)
            {
                this.Cursor = Cursors.Hand;
            }
            else
            {
                this.Cursor = Cursors.Default;
            }
            Invalidate();
        }

		protected override void Dispose(bool disposing)
		{
            base.Dispose(disposing);
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
            // SpecialButton
			// 
			this.ResumeLayout(false);

		}
		#endregion
	}
}
