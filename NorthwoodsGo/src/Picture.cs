/*
 * Picture is a GraphObject that draws an ImageElement shared through the static image manager's
 * PictureMap, which caches one element per URI. Setting Source looks the URI up in that cache, or
 * creates an element and starts loading it, then assigns the result to Element. The Element setter
 * re-registers this picture with its diagram and resets the one-shot notification flag. The static
 * ImageLoaded and ImageError callbacks update the shared element and then notify every Picture the
 * waiting diagrams have registered under that URI. MeasureProtected derives NaturalBounds from the
 * desired size, stretch, SourceRect and image size, and DrawProtected maps a source region onto
 * those bounds using ImageStretch, ImageAlignment and Flip.
 */
using System;
using System.Collections.Generic;


namespace Northwoods.Go
{
    /// <summary>
    /// A Picture provides an image from a source URI.
    /// </summary>
    public class Picture : GraphObject
    {
        /// <summary>
        /// The drawn image, which can be shared with other Pictures that have the same Source; null
        /// until a non-empty Source or an explicit Element is set.
        /// </summary>
        private ImageElement _Element;

        /// <summary>
        /// Invoked by NotifyLoaded with the element's saved error value; it is checked before the
        /// success callback.
        /// </summary>
        private Action<Picture,object> _ErrorFunction;
        /// <summary>
        /// Invoked by NotifyLoaded with the element's saved success value, and only when the
        /// element has no saved error.
        /// </summary>
        private Action<Picture,object> _SuccessFunction;

        private Flip _Flip;
        /// <summary>
        /// MeasureProtected latches this to true the first time it sees a complete element; until
        /// then an unstretched dimension is not taken from the image size.
        /// </summary>
        internal bool _Loaded;
        /// <summary>
        /// Guards NotifyLoaded so a callback runs at most once per assigned element; the Element
        /// setter resets it whenever the element changes.
        /// </summary>
        private bool _NotifiedLoaded;
        /// <summary>
        /// An empty string means no image; SetPictureElementFromSource returns early for it.
        /// </summary>
        private string _Source = "";
        /// <summary>
        /// NoRect is not IsReal, so measuring and drawing use the whole image until a real
        /// rectangle is set.
        /// </summary>
        private Rect _SourceRect = Rect.NoRect;
        /// <summary>
        /// Only DrawProtected reads this, so changing it invalidates drawing but not measurement.
        /// </summary>
        private ImageStretch _ImageStretch = ImageStretch.Fill;
        private Spot _ImageAlignment = Spot.Center;

        /// <summary>
        /// Limits tracing of DrawImage exceptions to the first one; later exceptions are swallowed
        /// silently.
        /// </summary>
        private bool _FirstError = true;

        public Picture() : base()
        {
        }

        /// <summary>
        /// Assigning through the Source property, not the field, makes construction look up or
        /// start loading the image right away.
        /// </summary>
        public Picture(string src) : this()
        {
            Source = src;
        }
        /// <inheritdoc/>
        [Undocumented]
        protected override void CloneProtected(GraphObject c)
        {
            base.CloneProtected(c);
        }
        /// <inheritdoc/>
        [Undocumented]
        public override string ToString()
        {
            // The hash code is appended so Pictures sharing one Source can be told apart in
            // output.
            return "Picture(" + this.Source + ")#" + this.GetHashCode().ToString();
        }


        /// <summary>
        /// Discards all cached images for a given source <see cref="Picture.Source"/>.
        /// </summary>
        /// <remarks>
        /// If no source is specified, discards all cached images.
        /// </remarks>
        /// <param name="source"></param>
        [Undocumented]
        public static void ClearCache(string source = "")
        {
            // With no image manager there is no cache, so there is nothing to clear.
            if (Diagram._ImageManager == null) return;
            Dictionary<string,ImageElement> map = Diagram._ImageManager.PictureMap;
            // The map is locked for the duration so the removal or clear happens as one step on
            // the shared cache.
            lock (map)
            {
                // An empty string clears the whole cache, so an empty key can never be removed on
                // its own.
                if (source != "")
                {
                    // Only an existing key is removed. Pictures already holding that element keep
                    // it; only later lookups miss and start a fresh load.
                    if (Diagram._ImageManager.PictureMap.TryGetValue(source, out ImageElement oldimg))
                    {
                        map.Remove(source);
                    }
                }
                else
                {
                    map.Clear();
                }
            }
        }


        /// <summary>
        /// Returns without effect when there is no element. Otherwise it runs the one-shot
        /// notification and, if the image has loaded, queues this picture in its diagram's
        /// invalidation set.
        /// </summary>
        internal void CheckLoadStatus()
        {
            ImageElement img = this._Element;
            if (img == null) return;
            // only respond once per time that the Picture gets a new Element
            this.NotifyLoaded();
            if (img.IsLoaded)
            {
                if (this.Diagram != null)
                    this.Diagram._PicturesToInvalidate.Add(this);
            }
        }


        /// <summary>
        /// An error outranks success: with a saved error only ErrorFunction can run. The flag is
        /// set only when a callback actually exists, so a callback assigned after the image
        /// finished can still fire on a later call. Setting the flag before invoking the callback
        /// makes re-entrant calls return early. For example, if the load fails while ErrorFunction
        /// is null, nothing is marked; a later CheckLoadStatus after ErrorFunction is set will
        /// invoke it once.
        /// </summary>
        private void NotifyLoaded()
        {
            if (this._NotifiedLoaded) return;
            ImageElement img = this._Element;
            if (img == null) return;
            if (img._SavedErrorEvent != null)
            {
                if (this._ErrorFunction != null)
                {
                    this._NotifiedLoaded = true;
                    this._ErrorFunction(this, img._SavedErrorEvent);
                }
            }
            else if (img.IsLoaded)
            {
                if (this._SuccessFunction != null)
                {
                    this._NotifiedLoaded = true;
                    this._SuccessFunction(this, img._SavedSuccessEvent);
                }
            }
        }

        /// <summary>
        /// Gets or sets the image element that is drawn.
        /// </summary>
        /// <value>
        /// This may be null.
        /// </value>
        public ImageElement Element
        {
            // Returns the possibly shared element; it is null until a source or element has been
            // assigned.
            get => this._Element;

            // Assigning the same instance does nothing, so callbacks are not re-armed for an
            // unchanged element.
            set
            {
                ImageElement old = this._Element;
                if (old!=value)
                {
                    // The diagram unregisters this picture while it still holds the old element,
                    // before the field changes.
                    this.Diagram?.ForgetPicture(this);
                    this._Element = value;
                    // Re-arms the callbacks for the new element.
                    this._NotifiedLoaded = false;
                    if (value != null)
                    {
                        // Registering makes this picture reachable from ImageLoaded and ImageError
                        // through the diagram's picture map.
                        this.Diagram?.RememberPicture(this);
                        // An element that is already finished, such as a cache hit from an earlier
                        // load, fires its callback here, because no load event will arrive for it
                        // later.
                        this.NotifyLoaded();
                        if (value.IsComplete)
                        {
                            // If this image already completed when we are setting it to the Picture, make sure
                            // it is not a failure situation.  We need IsLoaded to be properly initialized.
                            if (value._SavedErrorEvent == null)
                            {
                                // An element that completed without a saved error is marked loaded
                                // here so that drawing and measuring treat it as available.
                                value.IsLoaded = true;
                            }
                            // If Picture has not requested a measure, it will not actually get resized -- i.e.
                            // it will end up with DesiredSize.IsNaN.  We discard the InvalidMeasure we just caused and InvalidateMeasure.
                            if (!this.DesiredSize.IsReal())
                            {
                                this.InvalidMeasure = false;
                                this.InvalidateMeasure(false);
                            }
                        }
                    }
                    // The change is reported before the draw is invalidated, with the old and new
                    // elements as the change values.
                    this.RaiseChanged(nameof(this.Element), old, value);
                    this.InvalidateDraw(); // since this.Element can be null, there needs to be some argument about what to draw
                }
            }
        }


        /// <summary>
        /// Gets or sets the URL for an image.
        /// </summary>
        /// <remarks>
        /// Setting this looks up or starts loading the image and assigns it to <see cref="Element"/>.
        /// </remarks>
        /// <value>
        /// The default value is an empty string.
        /// </value>
        public string Source 
        { 
            get => this._Source;

            set
            {
                var old = this._Source;
                // Assigning the current value is a no-op, so the same URI does not trigger a
                // second lookup.
                if (old != value)
                {
                    this._Source = value;
                    // Uses the shared cache, so Pictures with the same URI end up drawing one
                    // ImageElement.
                    this.SetPictureElementFromSource(this.Diagram, value);
                    // Natural size depends on the image's size, so a new source needs a new
                    // measure as well as a redraw.
                    this.InvalidateMeasure(false);
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(this.Source), old, value);
                }
            }
        }


        /// <summary>
        /// An empty URI returns early and leaves Element unchanged. On a cache miss the new element
        /// is stored in the map before GetImageForURI runs, so another Picture asking for the same
        /// URI during the load reuses it instead of starting a second load. Requires
        /// Diagram._ImageManager to be set.
        /// </summary>
        internal void SetPictureElementFromSource(Diagram diagram, string uri)
        {
            if (uri == "") return;
            IImageManager pc = Diagram._ImageManager;
            // A hit reuses the existing element whether it is still loading, loaded or failed.
            bool success = pc.PictureMap.TryGetValue(uri, out ImageElement pic);
            if (!success)
            {
                pic = new ImageElement(uri, null);
                pc.PictureMap[uri] = pic;
                pc.GetImageForURI(uri, pic);
            }
            // Goes through the Element setter so registration and notification happen for both
            // hits and misses.
            this.Element = pic;
        }


        /// <summary>
        /// Marks the shared element as loaded and drawable and saves the success value. It then
        /// redraws each diagram waiting on the element, queues each picture that diagram has
        /// registered under this element's Src for invalidation, and notifies that picture. A
        /// diagram with no pictures under the Src still gets InvalidateDraw.
        /// </summary>
        internal static void ImageLoaded(ImageElement img, object e)
        {
            img.IsLoaded = true;
            img.IsComplete = true;
            img._CannotDraw = false;
            img._SavedErrorEvent = null;
            img._SavedSuccessEvent = e;
            // No diagrams were waiting, so only the element's state changes; Pictures assigned
            // later see IsLoaded through the Element setter.
            if (img._Diagrams == null) return;
            foreach (var diag in img._Diagrams)
            {
                diag.InvalidateDraw();
                string src = img.Src;
                if (diag._PicturesMap.TryGetValue(src, out var pics))
                {
                    // The list is copied before looping so callbacks run by NotifyLoaded can
                    // change the diagram's registrations without disturbing the loop.
                    foreach (Picture pic in new List<Picture>(pics))
                    {
                        diag._PicturesToInvalidate.Add(pic);
                        diag.RequestUpdate();
                        pic.NotifyLoaded();
                    }
                }
            }
            // The waiting diagrams are dropped once notified, so a repeated load event only
            // updates the element's state.
            img._Diagrams = null;
        }


        /// <summary>
        /// Marks the element complete with a saved error but leaves IsLoaded alone. No redraw is
        /// requested, since DrawProtected draws nothing for an element with an error. Registered
        /// pictures are notified so their ErrorFunction runs.
        /// </summary>
        internal static void ImageError(ImageElement img, object e)
        {
            img.IsComplete = true;
            img._SavedErrorEvent = e;
            if (img._Diagrams == null) return;
            foreach (var diag in img._Diagrams)
            {
                string src = img.Src;
                if (diag._PicturesMap.TryGetValue(src, out var pics))
                {
                    // The list is copied for the same reason as in ImageLoaded: callbacks may
                    // change the registrations.
                    foreach (Picture pic in new List<Picture>(pics))
                    {
                        pic.NotifyLoaded();
                    }
                }
            }
            // The waiting diagrams are dropped after notifying, as in ImageLoaded.
            img._Diagrams = null;
        }


        /// <summary>
        /// (undocumented) Once a Source reloads, the Diagram containing the reloaded Image will redraw itself.
        /// </summary>
        public void ReloadSource()
        {
            // With no source there is nothing to reload.
            if (this.Source == "") return;
            // Removing the cache entry makes the next lookup miss, so a new ImageElement is
            // created and loaded.
            Picture.ClearCache(this.Source);
            string old = this.Source;
            // Source's setter ignores an unchanged value, so it is cleared first. Clearing leaves
            // Element as it is because an empty URI returns early. Restoring the URI then assigns
            // the new element and invalidates measure and draw.
            this.Source = "";
            this.Source = old;
        }


        /// <summary>
        /// (undocumented) Immediately redraw the <see cref="GraphObject"/>.
        /// </summary>
        /// <remarks>
        /// See <see cref="Diagram.Redraw(System.Nullable{Rect})"/> for more detailed information.
        /// </remarks>
        public void Redraw()
        {
            this.InvalidateDraw();
        }


        /// <summary>
        /// Gets or sets a sub-rectangle of the specified image to be drawn.
        /// </summary>
        /// <remarks>
        /// If this rectangle consists only of <see cref="Rect.NoRect"/> the entire image will be drawn.
        /// </remarks>
        /// <value>
        /// A sub-rectangle of the image to display.
        /// By default, this is <see cref="Rect.NoRect"/> -- i.e., the whole image is drawn.
        /// </value>
        public Rect SourceRect 
        { 
            get => this._SourceRect; 
            set
            {
                Rect old = this._SourceRect;
                // Measurement reads SourceRect's size, so a change needs a new measure; Equals is
                // used because Rect is compared by value.
                if (!old.Equals(value))
                {
                    this._SourceRect = value;
                    this.InvalidateMeasure(false);
                    this.RaiseChanged(nameof(this.SourceRect), old, value);
                }
            }
        }


        /// <summary>
        /// Gets or sets the <see cref="ImageStretch"/>.
        /// </summary>
        public ImageStretch ImageStretch 
        { 
            get => this._ImageStretch; 
            set
            {
                ImageStretch old = this._ImageStretch;
                if (old != value)
                {
                    // ImageStretch only changes how DrawProtected maps pixels into the existing
                    // bounds, so a redraw is enough.
                    this._ImageStretch = value;
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(this.ImageStretch), old, value);
                }
            }
        }


        /// <summary>
        /// Gets or sets a value that indicates whether the underlying source is rotated or flipped to create a mirror image.
        /// </summary>
        /// <remarks>
        /// <see cref="Flip.None"/> is the default; the image is not rotated or mirrored.<br/>
        /// <see cref="Flip.Horizontal"/> indicates that the underlying source is mirrored in the horizontal direction.<br/>
        /// <see cref="Flip.Vertical"/> indicates that the underlying source is mirrored in the vertical direction.<br/>
        /// <see cref="Flip.Both"/> indicates that the underlying source is mirrored in both the horizontal and vertical directions.<br/>
        /// </remarks>
        public Flip Flip 
        { 
            get => this._Flip;
            set
            {
                Flip old = this._Flip;
                if (old != value)
                {
                    // Flip only changes the transform applied while drawing, so the size is
                    // unaffected.
                    this._Flip = value;
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(this.Flip), old, value);
                }
            }
        }


        /// <summary>
        /// Gets or sets how the image is aligned within the bounds of this Picture.
        /// </summary>
        /// <remarks>
        /// By default, this is <see cref="Spot.Center"/>.
        /// </remarks>
        public Spot ImageAlignment 
        {
            get => this._ImageAlignment;
            set
            {
                Spot old = this._ImageAlignment;
                // Spot is compared by value; alignment only shifts the source or destination
                // offsets in DrawProtected.
                if (!old.Equals(value))
                {
                    this._ImageAlignment = value;
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(this.ImageAlignment), old, value);
                }
            }
        }


        /// <summary>
        /// Gets or sets a function that takes two arguments.
        /// </summary>
        /// <remarks>
        /// The first argument to this function will be the Picture itself.<br/>
        /// The second argument will be the error value.
        /// </remarks>
        public Action<Picture,object> ErrorFunction 
        {
            get => this._ErrorFunction;
            set
            {
                Action<Picture,object> old = this._ErrorFunction;
                // Assigning a callback does not invoke it; it runs on the next NotifyLoaded that
                // finds the flag clear, such as CheckLoadStatus or a new Element.
                if (old != value)
                {
                    this._ErrorFunction = value;
                    this.RaiseChanged(nameof(this.ErrorFunction), old, value);
                }
            }
        }


        /// <summary>
        /// Gets or sets a function that takes two arguments.
        /// </summary>
        /// <remarks>
        /// The first argument to this function will be the Picture itself.<br/>
        /// The second argument will be the success value.
        /// </remarks>
        public Action<Picture, object> SuccessFunction
        {
            get => this._SuccessFunction;
            set
            {
                Action<Picture, object> old = this._SuccessFunction;
                // As with ErrorFunction, the callback first runs on a later NotifyLoaded, not when
                // it is assigned.
                if (old != value)
                {
                    this._SuccessFunction = value;
                    this.RaiseChanged(nameof(this.SuccessFunction), old, value);
                }
            }
        }


        // private (undocumented)
        internal override void DrawProtected(IDrawingContext context, Diagram diagram)
        {
            ImageElement img = this._Element;
            // Nothing is drawn without an element, for an element marked undrawable, or for one
            // with a saved error.
            if (img == null) return;  
            if (img._CannotDraw) return;
            if (img._SavedErrorEvent != null)
            {
                return;
            }
            Rect nb = this.NaturalBounds;

            double srcx = 0;
            double srcy = 0;
            // A zero image dimension falls back to the natural bounds. If either is still zero,
            // drawing stops, which also keeps the Uniform scale divisions below from dividing by
            // zero.
            double srcw = img.Width;
            double srch = img.Height;
            if (srcw == 0) srcw = nb.Width;
            if (srch == 0) srch = nb.Height;
            if (srcw == 0 || srch == 0) return;

            // are we looking at a subset of the image or all of it?
            if (this.SourceRect.IsReal())
            {
                srcx = this._SourceRect.X;
                srcy = this._SourceRect.Y;
                srcw = this._SourceRect.Width;
                srch = this._SourceRect.Height;
            }

            // figure out how big the picture should look
            double dstw = srcw;
            double dsth = srch;
            ImageStretch sc = this._ImageStretch;
            Spot al = this._ImageAlignment;
            switch (sc)
            {
                // Applies only without a real SourceRect: the source is cropped to the bounds at
                // one pixel per unit. For example, an image 200 wide in bounds 100 wide with al.X
                // 0.5 and no offset gives srcx = 200*0.5 - 100*0.5 = 50 and srcw = 100, so the
                // middle 100 pixels are drawn.
                case ImageStretch.None:  // one image pixel per output unit
                    if (!this.SourceRect.IsReal())
                    {
                        if (dstw >= nb.Width) srcx = srcx + al.OffsetX + (dstw * al.X - nb.Width * al.X);
                        if (dsth >= nb.Height) srcy = srcy + al.OffsetY + (dsth * al.Y - nb.Height * al.Y);
                        srcw = Math.Min(nb.Width, dstw);
                        srch = Math.Min(nb.Height, dsth);
                    }
                    break;
                case ImageStretch.Fill:  // scale height and width independently
                    // Width and height are scaled independently, so the aspect ratio is not kept.
                    dstw = nb.Width;
                    dsth = nb.Height;
                    break;
                case ImageStretch.Uniform:
                case ImageStretch.UniformToFill:
                    double s = 0; // scale value
                    if (sc == ImageStretch.Uniform)
                    {
                        // The smaller scale makes the whole image fit. For example, a 200 by 100
                        // source in 100 by 100 bounds gives s = min(1, 0.5) = 0.5, so the
                        // destination is 100 by 50 and is centered further down.
                        s = Math.Min(nb.Height / dsth, nb.Width / dstw);
                        dstw = dstw * s;
                        dsth = dsth * s;
                    }
                    else if (sc == ImageStretch.UniformToFill)
                    {
                        // The larger scale makes the image cover the bounds, and the source is
                        // then cropped to the visible part. For example, a 200 by 100 source in
                        // 100 by 100 bounds with center alignment gives s = 1, dstw 200, srcx =
                        // ((200*0.5 - 100*0.5)/200)*200 = 50, srcw = 200/(200/100) = 100 and srch
                        // = 100. The source columns 50 to 150 fill the 100 by 100 destination.
                        s = Math.Max(nb.Height / dsth, nb.Width / dstw);
                        dstw = dstw * s;
                        dsth = dsth * s;
                        if (dstw >= nb.Width) srcx = (srcx + al.OffsetX + (dstw * al.X - nb.Width * al.X) / dstw) * srcw;
                        if (dsth >= nb.Height) srcy = (srcy + al.OffsetY + (dsth * al.Y - nb.Height * al.Y) / dsth) * srch;
                        srcw = srcw * (1 / (dstw / nb.Width));
                        srch = srch * (1 / (dsth / nb.Height));
                        dstw = nb.Width;
                        dsth = nb.Height;
                    }
                    break;
            }

            // for non-filling images, set destination x/y for alignment
            double dstx = 0; double dsty = 0;
            // Only a destination smaller than the bounds is offset. Continuing the Uniform
            // example, dsth 50 in height 100 at al.Y 0.5 gives dsty = 100*0.5 - 50*0.5 = 25.
            if (dstw < nb.Width) dstx = al.OffsetX + (nb.Width * al.X - dstw * al.X);
            if (dsth < nb.Height) dsty = al.OffsetY + (nb.Height * al.Y - dsth * al.Y);

            // handle image flipping
            switch (this.Flip)
            {
                // Translating by the drawn width before scaling by -1 mirrors the image in place
                // instead of moving it to negative coordinates.
                case Flip.Horizontal:
                    context.Translate(Math.Min(nb.Width, dstw), 0);
                    context.Scale(-1, 1);
                    break;
                case Flip.Vertical:
                    context.Translate(0, Math.Min(nb.Height, dsth));
                    context.Scale(1, -1);
                    break;
                case Flip.Both:
                    context.Translate(Math.Min(nb.Width, dstw), Math.Min(nb.Height, dsth));
                    context.Scale(-1, -1);
                    break;
                default: break;
            }
            // The flip transform is committed before DrawImage so it applies to this draw.
            context.CommitTransform();

            // The drawn size is clamped to the bounds, which matters for None, where dstw can
            // still exceed the bounds width after the source crop.
            try { context.DrawImage(img, srcx, srcy, srcw, srch, dstx, dsty, Math.Min(nb.Width, dstw), Math.Min(nb.Height, dsth)); }
            catch (Exception x)
            {
                // The exception is traced only the first time; drawing continues and the transform
                // is still restored below.
                if (this._FirstError) Trace.Debug(x.ToString());
                this._FirstError = false;
            }
            // restore original transformation matrix
            switch (this.Flip)
            {
                // The flip is undone in reverse order, mirroring first and then translating back,
                // returning the context to its earlier transform.
                case Flip.Horizontal:
                    context.Scale(-1, 1);
                    context.Translate(-Math.Min(nb.Width, dstw), 0);
                    break;
                case Flip.Vertical:
                    context.Scale(1, -1);
                    context.Translate(0, -Math.Min(nb.Height, dsth));
                    break;
                case Flip.Both:
                    context.Scale(-1, -1);
                    context.Translate(-Math.Min(nb.Width, dstw), -Math.Min(nb.Height, dsth));
                    break;
                case Flip.None: break;
            }
        }


        /// <remarks>
        /// (undocumented) In general, the Picture's <see cref="GraphObject.NaturalBounds"/> is just the Source image's width and height (Stretched and optionally limited by SourceRect).
        /// </remarks>
        public override Rect NaturalBounds => this._NaturalBounds;


        /// <inheritdoc/>
        /// <exclude />
        [Undocumented]
        private protected override void MeasureProtected(double width, double height, double minw = 0, double minh = 0)
        {
            // A finite desired size overrides everything computed below for that dimension.
            Size ds = this.DesiredSize;
            // The GraphObject stretch, not ImageStretch, decides whether a dimension takes the
            // available space or the image's own size.
            Stretch st = this.GetEffectiveStretch(true);
            ImageElement img = this._Element;

            // The latch is also set by a failed load, since ImageError marks the element complete
            // too.
            if (this._Loaded == false && img != null && img.IsComplete == true)
            {
                // Sets this._Loaded on first
                this._Loaded = true;
            }

            // Without an element, a dimension with no finite desired size falls back to the given
            // minimum.
            if (img == null)
            {
                // Image is not laid out yet, see what we have from wanted sizes
                if (!double.IsFinite(ds.Width))
                {
                    width = minw;
                }
                if (!Util.IsFinite(ds.Height))
                {
                    height = minh;
                }
            }

            // An unstretched width with no desired width takes the SourceRect or image width, but
            // only once loaded; otherwise the available width passes through.
            if (!Util.IsFinite(ds.Width) && st != Stretch.Fill && st != Stretch.Horizontal)
            {
                if (img != null && this._Loaded)
                {
                    if (this.SourceRect.IsReal())
                        width = this.SourceRect.Width;
                    else
                        width = img.Width;
                }
            }
            else
            {
                // When the width is stretched or desired but the available width is infinite, the
                // SourceRect or image width is used instead. The minimum is then dropped so
                // MinSize alone bounds it.
                if(!Util.IsFinite(width))
                {
                    if (this.SourceRect.IsReal())
                        width = this.SourceRect.Width;
                    else if (img != null)
                        width = img.Width;
                }
                minw = 0;
            }

            // Height follows the same rules as width, with Vertical in place of Horizontal.
            if (!Util.IsFinite(ds.Height) && st != Stretch.Fill && st != Stretch.Vertical)
            {
                if (img != null && this._Loaded)
                {
                    if (this.SourceRect.IsReal())
                        height = this.SourceRect.Height;
                    else
                        height = img.Height;
                }
            }
            else
            {
                // An infinite available height falls back to the SourceRect or image height.
                if (!Util.IsFinite(height))
                {
                    if (this.SourceRect.IsReal())
                        height = this.SourceRect.Height;
                    else if (img != null)
                        height = img.Height;
                }
                minh = 0;
            }

            // Desired sizes take final precedence before clamping.
            if (Util.IsFinite(ds.Width))
            {
                width = ds.Width;
            }
            if (Util.IsFinite(ds.Height))
            {
                height = ds.Height;
            }
            // Max is applied first and min second, so MinSize wins a conflict. For example,
            // MaxSize width 50, MinSize width 80 and width 100 give min(50, 100) = 50 and then
            // max(80, 50) = 80.
            Size max = this.MaxSize;
            Size min = this.MinSize;
            // Make sure we respect given minw/h, GraphObject.MinSize and at least 0.
            minw = Math.Max(minw, min.Width);
            minh = Math.Max(minh, min.Height);
            width = Math.Min(max.Width, width);
            height = Math.Min(max.Height, height);
            width = Math.Max(minw, width);
            height = Math.Max(minh, height);
            
            // An element still loading with an infinite dimension measures as zero. For example,
            // with no desired size and infinite width available, _Loaded is still false, so width
            // stays infinite and becomes 0 here.
            if (img != null && !img.IsComplete)
            {
                // If image exists but is not ready, then normalize behaviour with layouted-but-yet-unloaded image.
                if (!Util.IsFinite(width))
                {
                    width = 0;
                }
                if (!Util.IsFinite(height))
                {
                    height = 0;
                }
            }

            // NaturalBounds returns this field, so DrawProtected's scaling uses the size measured
            // here.
            this._NaturalBounds.Width = width;
            this._NaturalBounds.Height = height;
            this._MeasureRect(0, 0, width, height);
        }

        /// <inheritdoc/>
        /// <exclude />
        [Undocumented]
        private protected override void ArrangeProtected(double fx, double fy, double fw, double fh)
        {
            // Arrangement adds nothing image-specific; the natural size was fixed during measure.
            base.CommonArrange(fx, fy, fw, fh);
        }

#region Parameterless Legacy

        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(params Northwoods.Go.Models.Binding[] bindings) => base._Bind<Picture>(bindings);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(IEnumerable<Northwoods.Go.Models.Binding> bindings) => base._Bind<Picture>(bindings);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string prop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null) => base._Bind<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string prop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._Bind<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null) => base._Bind<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._Bind<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string prop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null) => base._BindTwoWay<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string prop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindTwoWay<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null) => base._BindTwoWay<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindTwoWay<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string prop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null) => base._BindModel<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string prop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindModel<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null) => base._BindModel<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindModel<Picture>(prop, prop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string prop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null, string elementSrcName = "") => base._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string prop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv, string elementSrcName = "") => base._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null, string elementSrcName = "") => base._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string prop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv, string elementSrcName = "") => base._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null) => base._Bind<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._Bind<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null) => base._Bind<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture Bind(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._Bind<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null) => base._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null) => base._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindTwoWay(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null) => base._BindModel<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindModel<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null) => base._BindModel<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindModel(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv) => base._BindModel<Picture>(targetprop, sourceprop, conv, backconv);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv = null, Northwoods.Go.Models.BackConversion backconv = null, string elementSrcName = "") => base._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string targetprop, string sourceprop, Northwoods.Go.Models.TargetConversion conv, Northwoods.Go.Models.SimpleConversion backconv, string elementSrcName = "") => base._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.BackConversion backconv = null, string elementSrcName = "") => base._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture BindElement(string targetprop, string sourceprop, Northwoods.Go.Models.SimpleConversion conv, Northwoods.Go.Models.SimpleConversion backconv, string elementSrcName = "") => base._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);


        /// <inheritdoc/>
        [Undocumented] public new Picture Set(string propertyname, object value) => base._Set<Picture>(propertyname, value);


        /// <inheritdoc/>
        [Undocumented] public new Picture Set(Northwoods.Go.Picture obj) => base._Set<Picture>(obj);


        /// <inheritdoc/>
        [Undocumented] public new Picture Set(object props) => base._Set<Picture>(props);


        /// <inheritdoc/>
        [Undocumented] public new Picture Apply(Action<Northwoods.Go.Picture> func) => base._Apply<Picture>(func);


        /// <inheritdoc/>
        [Undocumented] public new Picture Trigger(params Northwoods.Go.AnimationTrigger[] triggers) => base._Trigger<Picture>(triggers);


        /// <inheritdoc/>
        [Undocumented] public new Picture Trigger(IEnumerable<Northwoods.Go.AnimationTrigger> triggers) => base._Trigger<Picture>(triggers);


        /// <inheritdoc/>
        [Undocumented] public new Picture Trigger(string propertyName, Northwoods.Go.AnimationSettings animationSettings = null, TriggerStart? startCondition = null) => base._Trigger<Picture>(propertyName, animationSettings, startCondition);
#endregion
    }
}
