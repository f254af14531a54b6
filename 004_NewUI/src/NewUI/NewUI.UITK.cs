/*
 * Private state holders, one per UI Toolkit behaviour, each bundling the fields it needs and the
 * event handlers that work on them. The behaviours are a slider that tells a tap from a drag, a
 * scroll view pinned to a target until the user scrolls, and a scrollbar column shown only when
 * content overflows. Others cover drag-to-scroll with momentum, a rescheduled refresh timer,
 * keyboard insets for sheets, card art loading, random podium flashes, a day/night clock header,
 * one-line label detection, a countdown and a text overflow check. Handlers are registered
 * elsewhere, and the fields carry state between successive events on the same object.
 */
using System;
#pragma warning disable 618

namespace NewUI
{
    public static partial class UITK
    {
        private sealed partial class awm
        {
            /// <summary>
            /// While the slider holds the pointer, every move sets the value from the pointer
            /// position via hjm and setFromLocalX. Otherwise, a pending press by the same pointer
            /// waits until it has moved at least 6 units. It then decides once: mainly horizontal
            /// motion captures the pointer and starts dragging, while vertical motion leaves the
            /// event to propagate. For example, a move of (5,-4) gives 41 ≥ 36 and |5| &gt; |4|, so
            /// it captures; a move of (3,5) gives 34 &lt; 36, so the press stays pending.
            /// </summary>
            internal void OnPointerMove(UnityEngine.UIElements.PointerMoveEvent e)
            {
                if (UnityEngine.UIElements.PointerCaptureHelper.HasPointerCapture((UnityEngine.UIElements.IEventHandler)slider, (int)e.pointerId))
                {
                    setFromLocalX(hjm(e.position));
                    ((UnityEngine.UIElements.EventBase)(object)e).StopPropagation();
                }
                else if (pending && e.pointerId == pid)
                {
                    UnityEngine.Vector2 vector = (UnityEngine.Vector2)e.position - downAt;
                    // 36 is compared against the squared distance, so the threshold is 6 units
                    // without taking a square root.
                    if (vector.sqrMagnitude >= 36f)
                    {
                        // Cleared before choosing the direction, so a vertical gesture gives up
                        // the press for good and later moves are ignored.
                        pending = false;
                        // A tie (|x| equal to |y|) counts as vertical and does not capture.
                        if (!(UnityEngine.Mathf.Abs(vector.x) <= UnityEngine.Mathf.Abs(vector.y)))
                        {
                            UnityEngine.UIElements.PointerCaptureHelper.CapturePointer((UnityEngine.UIElements.IEventHandler)slider, e.pointerId);
                            setFromLocalX(hjm(e.position));
                            ((UnityEngine.UIElements.EventBase)(object)e).StopPropagation();
                        }
                    }
                }
            }

            /// <summary>
            /// A captured drag is only released here, because its moves already set the value. An
            /// uncaptured press by the same pointer that stayed within 6 units counts as a tap and
            /// sets the value at the release point.
            /// </summary>
            internal void OnPointerUp(UnityEngine.UIElements.PointerUpEvent e)
            {
                if (UnityEngine.UIElements.PointerCaptureHelper.HasPointerCapture((UnityEngine.UIElements.IEventHandler)slider, (int)e.pointerId))
                {
                    UnityEngine.UIElements.PointerCaptureHelper.ReleasePointer((UnityEngine.UIElements.IEventHandler)slider, e.pointerId);
                    ((UnityEngine.UIElements.EventBase)(object)e).StopPropagation();
                }
                else if (pending && e.pointerId == pid && ((UnityEngine.Vector2)e.position - downAt).sqrMagnitude < 36f)
                {
                    setFromLocalX(hjm(e.position));
                }
                // Cleared for any pointer-up, including one from a different pointer id.
                pending = false;
            }

            /// <summary>
            /// Drops a pending press; it does not release pointer capture.
            /// </summary>
            internal void OnPointerCancel(UnityEngine.UIElements.PointerCancelEvent a)
            {
                pending = false;
            }
        }

        /// <summary>
        /// Holds a scroll view at a target each time the content geometry changes, until a pointer
        /// press or a wheel event sets released. Unregister must receive the same delegate
        /// instances stored in onGeom, onDown and onWheel, or the callbacks stay attached.
        /// </summary>
        private sealed class ScrollPinState
        {
            public UnityEngine.UIElements.VisualElement target;

            public UnityEngine.UIElements.ScrollView sv;

            public bool released;

            public UnityEngine.UIElements.EventCallback<UnityEngine.UIElements.GeometryChangedEvent> onGeom;

            public UnityEngine.UIElements.EventCallback<UnityEngine.UIElements.PointerDownEvent> onDown;

            public UnityEngine.UIElements.EventCallback<UnityEngine.UIElements.WheelEvent> onWheel;

            internal UnityEngine.Vector2 TargetOffset()
            {
                if (target != null)
                {
                    // Maps the target's top-left into content coordinates and subtracts an 8-unit
                    // margin, never going below 0. A target at y=200 gives an offset of 192; one
                    // at y=5 gives 0.
                    return new UnityEngine.Vector2(0f, UnityEngine.Mathf.Max(0f, target.ChangeCoordinatesTo(sv.contentContainer, new UnityEngine.Vector2(0f, 0f)).y - 8f));
                }
                // With no target, the vertical offset becomes float.MaxValue, which aims at the
                // end of the content rather than at an element.
                return new UnityEngine.Vector2(0f, float.MaxValue);
            }

            internal void OnPointerDown(UnityEngine.UIElements.PointerDownEvent a)
            {
                released = true;
            }

            internal void OnWheel(UnityEngine.UIElements.WheelEvent a)
            {
                released = true;
            }

            internal void OnGeometryChanged(UnityEngine.UIElements.GeometryChangedEvent a)
            {
                // After release, layout changes no longer move the view, but the handler keeps
                // being called until Unregister.
                if (!released)
                {
                    sv.scrollOffset = TargetOffset();
                }
            }

            internal void Unregister()
            {
                ((UnityEngine.UIElements.CallbackEventHandler)sv.contentContainer).UnregisterCallback<UnityEngine.UIElements.GeometryChangedEvent>(onGeom, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                ((UnityEngine.UIElements.CallbackEventHandler)sv).UnregisterCallback<UnityEngine.UIElements.PointerDownEvent>(onDown, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                ((UnityEngine.UIElements.CallbackEventHandler)sv).UnregisterCallback<UnityEngine.UIElements.WheelEvent>(onWheel, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
            }
        }

        /// <summary>
        /// Shows or hides the scrollbar column col depending on whether sv's content overflows its
        /// viewport.
        /// </summary>
        private sealed class ScrollbarState
        {
            public UnityEngine.UIElements.ScrollView sv;

            public UnityEngine.UIElements.VisualElement col;

            internal void UpdateVisibility()
            {
                // Content must be more than 1 unit taller than the viewport. Content 401 in a 400
                // viewport stays hidden; 402 shows the column.
                bool display = ((UnityEngine.UIElements.VisualElement)(object)sv).contentContainer.layout.height > sv.contentViewport.layout.height + 1f;
                col.style.display = (UnityEngine.UIElements.StyleEnum<UnityEngine.UIElements.DisplayStyle>)(display ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None);
            }

            /// <summary>
            /// Both viewport and content resizes recompute visibility, since either side changes
            /// the comparison.
            /// </summary>
            internal void OnViewportGeometry(UnityEngine.UIElements.GeometryChangedEvent a)
            {
                UpdateVisibility();
            }

            internal void OnContentGeometry(UnityEngine.UIElements.GeometryChangedEvent a)
            {
                UpdateVisibility();
            }
        }

        /// <summary>
        /// Drag-to-scroll for sv. down marks a press that may become a drag, and dragging marks one
        /// past the threshold. startPos and startOffset are the baseline taken at the press.
        /// lastPos, lastTime and velocity feed momentum, t is the element that takes pointer
        /// capture, and horizontalOnly and verticalOnly lock the drag axis.
        /// </summary>
        private sealed class DragState
        {
            public UnityEngine.UIElements.ScrollView sv;

            public UnityEngine.UIElements.IVisualElementScheduledItem momentum;

            public bool down;

            public bool dragging;

            public UnityEngine.Vector2 startOffset;

            public UnityEngine.Vector2 startPos;

            public UnityEngine.Vector2 lastPos;

            public UnityEngine.Vector2 velocity;

            public double lastTime;

            public UnityEngine.UIElements.VisualElement t;

            public bool horizontalOnly;

            public bool verticalOnly;

            /// <summary>
            /// An axis counts as scrollable only when its scroller range spans more than 0.5 units.
            /// </summary>
            internal bool CanScroll(bool horiz)
            {
                if (!horiz)
                {
                    return sv.verticalScroller.highValue > sv.verticalScroller.lowValue + 0.5f;
                }
                return sv.horizontalScroller.highValue > sv.horizontalScroller.lowValue + 0.5f;
            }

            internal void StopMomentum()
            {
                // momentum is null until the first fling starts.
                momentum?.Pause();
            }

            /// <summary>
            /// Deferred through the scheduler so that UINavMng sees the scroll offset after the
            /// current event has been applied.
            /// </summary>
            internal void KeepFocusVisible(bool towardTop)
            {
                ((UnityEngine.UIElements.VisualElement)sv).schedule.Execute((Action)delegate
                {
                    UINavMng.KeepFocusVisible(sv, towardTop);
                });
            }

            /// <summary>
            /// Clears press state and stops momentum, but leaves velocity as it was.
            /// </summary>
            internal void Reset()
            {
                StopMomentum();
                down = false;
                dragging = false;
            }

            /// <summary>
            /// Only a press that became a drag keeps focus visible and starts momentum. The
            /// direction comes from the offset: a y smaller than at the start means the view moved
            /// toward the top.
            /// </summary>
            internal void EndDrag()
            {
                down = false;
                if (dragging)
                {
                    dragging = false;
                    KeepFocusVisible(sv.scrollOffset.y < startOffset.y);
                    StartMomentum();
                }
            }

            /// <summary>
            /// Stopping momentum first lets a press catch a list that is still gliding; the
            /// baseline for the threshold and the drag is taken here.
            /// </summary>
            internal void OnPointerDown(UnityEngine.UIElements.PointerDownEvent e)
            {
                StopMomentum();
                down = true;
                dragging = false;
                startPos = e.position;
                lastPos = e.position;
                startOffset = sv.scrollOffset;
                velocity = UnityEngine.Vector2.zero;
                lastTime = UnityEngine.Time.realtimeSinceStartupAsDouble;
            }

            internal void OnPointerMove(UnityEngine.UIElements.PointerMoveEvent e)
            {
                if (!down)
                {
                    return;
                }
                // A mouse move with no buttons pressed means the release was never delivered to
                // this handler, so the drag ends here as if the button had been released.
                if (e.pointerType == UnityEngine.UIElements.PointerType.mouse && e.pressedButtons == 0)
                {
                    if (UnityEngine.UIElements.PointerCaptureHelper.HasPointerCapture((UnityEngine.UIElements.IEventHandler)(object)t, e.pointerId))
                    {
                        UnityEngine.UIElements.PointerCaptureHelper.ReleasePointer((UnityEngine.UIElements.IEventHandler)(object)t, e.pointerId);
                    }
                    EndDrag();
                    return;
                }
                UnityEngine.Vector2 position = (UnityEngine.Vector2)e.position;
                UnityEngine.Vector2 vector2 = position - startPos;
                if (!dragging)
                {
                    // Here the threshold is the true distance: a move of (4,4) is about 5.66 and
                    // is ignored.
                    if (vector2.magnitude < 6f)
                    {
                        return;
                    }
                    // flag is true when horizontal motion dominates; ties count as horizontal.
                    bool flag = UnityEngine.Mathf.Abs(vector2.x) >= UnityEngine.Mathf.Abs(vector2.y);
                    // The drag is accepted when its main axis matches the lock (or there is no
                    // lock) and that axis can scroll. Otherwise down is cleared, so the press is
                    // abandoned and inner controls keep the gesture. For example, verticalOnly
                    // with a move of (10,3) is rejected.
                    if (((horizontalOnly && flag) || (verticalOnly && !flag) || (!horizontalOnly && !verticalOnly)) && CanScroll(flag))
                    {
                        dragging = true;
                        UnityEngine.UIElements.PointerCaptureHelper.CapturePointer((UnityEngine.UIElements.IEventHandler)(object)t, e.pointerId);
                    }
                    else
                    {
                        down = false;
                    }
                }
                if (dragging)
                {
                    // Content moves opposite to the pointer: dragging down 50 units lowers the y
                    // offset by 50.
                    UnityEngine.Vector2 scrollOffset = startOffset - vector2;
                    // Locked or unscrollable axes are pinned to their starting offset, so a
                    // diagonal drag moves only the allowed axis.
                    if (verticalOnly || !CanScroll(horiz: true))
                    {
                        scrollOffset.x = startOffset.x;
                    }
                    if (horizontalOnly || !CanScroll(horiz: false))
                    {
                        scrollOffset.y = startOffset.y;
                    }
                    sv.scrollOffset = scrollOffset;
                    double realtimeSinceStartupAsDouble = UnityEngine.Time.realtimeSinceStartupAsDouble;
                    float num = (float)(realtimeSinceStartupAsDouble - lastTime);
                    // Tiny intervals are skipped to avoid huge velocities from dividing by
                    // near-zero time. Velocity is pointer movement per second since the last
                    // sample, so 8 units in 0.016 s gives 500 units/s.
                    if (num > 0.0001f)
                    {
                        velocity = (position - lastPos) / num;
                        lastPos = position;
                        lastTime = realtimeSinceStartupAsDouble;
                    }
                    ((UnityEngine.UIElements.EventBase)(object)e).StopImmediatePropagation();
                }
            }

            /// <summary>
            /// Releases capture if t holds it, then ends the drag; EndDrag does nothing further
            /// when no drag was active.
            /// </summary>
            internal void OnPointerUp(UnityEngine.UIElements.PointerUpEvent e)
            {
                if (UnityEngine.UIElements.PointerCaptureHelper.HasPointerCapture((UnityEngine.UIElements.IEventHandler)(object)t, e.pointerId))
                {
                    UnityEngine.UIElements.PointerCaptureHelper.ReleasePointer((UnityEngine.UIElements.IEventHandler)(object)t, e.pointerId);
                }
                EndDrag();
            }

            /// <summary>
            /// Losing capture ends the drag the same way; after the first call dragging is false,
            /// so a second EndDrag does not start momentum again.
            /// </summary>
            internal void OnCaptureOut(UnityEngine.UIElements.PointerCaptureOutEvent a)
            {
                EndDrag();
            }

            /// <summary>
            /// A wheel cancels any press, drag or glide. A negative y delta is treated as moving
            /// toward the top for focus visibility.
            /// </summary>
            internal void OnWheel(UnityEngine.UIElements.WheelEvent e)
            {
                StopMomentum();
                down = false;
                dragging = false;
                velocity = UnityEngine.Vector2.zero;
                KeepFocusVisible(e.delta.y < 0f);
            }

            /// <summary>
            /// Takes the horizontal delta when it dominates; with Shift held, the vertical delta
            /// becomes horizontal; otherwise the amount is 0. When the horizontal scroll cannot
            /// apply, the vertical delta is passed to the first ScrollView found above sv's parent.
            /// For example, (0,3) without Shift scrolls that outer view by 3 × its
            /// mouseWheelScrollSize.
            /// </summary>
            internal void OnInnerWheel(UnityEngine.UIElements.WheelEvent e)
            {
                float num = ((UnityEngine.Mathf.Abs(e.delta.x) > UnityEngine.Mathf.Abs(e.delta.y)) ? e.delta.x : (e.shiftKey ? e.delta.y : 0f));
                if (num != 0f && CanScroll(horiz: true))
                {
                    sv.scrollOffset += new UnityEngine.Vector2(num * sv.mouseWheelScrollSize, 0f);
                    ((UnityEngine.UIElements.EventBase)(object)e).StopPropagation();
                }
                else
                {
                    UnityEngine.UIElements.ScrollView firstAncestorOfType = sv.parent?.GetFirstAncestorOfType<UnityEngine.UIElements.ScrollView>();
                    if (firstAncestorOfType != null)
                    {
                        firstAncestorOfType.scrollOffset += new UnityEngine.Vector2(0f, e.delta.y * firstAncestorOfType.mouseWheelScrollSize);
                        ((UnityEngine.UIElements.EventBase)(object)e).StopPropagation();
                    }
                }
            }

            /// <summary>
            /// A fling starts only when the release velocity reaches DesktopWheelStep. Axes that
            /// are locked or cannot scroll are zeroed first, so the glide stays on the allowed
            /// axis.
            /// </summary>
            internal void StartMomentum()
            {
                if (velocity.magnitude >= DesktopWheelStep)
                {
                    StopMomentum();
                    if (verticalOnly || !CanScroll(horiz: true))
                    {
                        velocity.x = 0f;
                    }
                    if (horizontalOnly || !CanScroll(horiz: false))
                    {
                        velocity.y = 0f;
                    }
                    // Every(0) runs the callback on each scheduler update until StopMomentum
                    // pauses it.
                    momentum = t.schedule.Execute(delegate (UnityEngine.UIElements.TimerState ts)
                    {
                        // deltaTime arrives in milliseconds. A tick that reports 0 falls back to
                        // 0.016 s, so the offset still advances.
                        float num = ts.deltaTime / 1000f;
                        if (num <= 0f)
                        {
                            num = 0.016f;
                        }
                        // Subtracted for the same reason as in the drag: the velocity is pointer
                        // velocity, and content moves the opposite way.
                        sv.scrollOffset -= velocity * num;
                        // Decay scales with elapsed time, giving 0.95 raised to (seconds ×
                        // DesktopWheelStep) per tick, so the slowdown does not depend on frame
                        // rate.
                        velocity *= UnityEngine.Mathf.Pow(0.95f, num * DesktopWheelStep);
                        if (velocity.magnitude < 15f)
                        {
                            // A positive y velocity lowers the offset, so the glide ended moving
                            // toward the top.
                            bool towardTop = velocity.y > 0f;
                            StopMomentum();
                            KeepFocusVisible(towardTop);
                        }
                    }).Every(0L);
                }
            }
        }

        /// <summary>
        /// Keeps tick's repeat interval matching the value returned by BradaRio.GetTimerRefreshMs
        /// for the current refresh() result, and pauses it while detached.
        /// </summary>
        private sealed class TimerRefreshState
        {
            public Func<long> refresh;

            public long interval;

            public UnityEngine.UIElements.IVisualElementScheduledItem tick;

            internal void Update()
            {
                long timerRefreshMs = global::BradaRio.GetTimerRefreshMs(refresh());
                // Rescheduling only on change avoids calling Every on each update when the
                // interval is the same.
                if (timerRefreshMs != interval)
                {
                    interval = timerRefreshMs;
                    tick.Every(timerRefreshMs);
                }
            }

            internal void OnDetach(UnityEngine.UIElements.DetachFromPanelEvent a)
            {
                tick?.Pause();
            }

            internal void OnAttach(UnityEngine.UIElements.AttachToPanelEvent a)
            {
                tick?.Resume();
            }
        }

        /// <summary>
        /// Lifts a sheet above the on-screen keyboard while a text field inside it has focus.
        /// applied holds the inset now in effect. restMargin and restMaxHeight keep the styles to
        /// restore, and revealed is the last field scrolled into view.
        /// </summary>
        private sealed class KeyboardInsetState
        {
            public UnityEngine.UIElements.VisualElement sheet;

            public float applied;

            public UnityEngine.UIElements.VisualElement revealed;

            public UnityEngine.UIElements.StyleLength restMargin;

            public UnityEngine.UIElements.StyleLength restMaxHeight;

            public UnityEngine.UIElements.ScrollView sv;

            public UnityEngine.UIElements.IVisualElementScheduledItem tick;

            internal void Update()
            {
                RevealClosure reveal = new RevealClosure();
                reveal.owner = this;
                UnityEngine.UIElements.IPanel panel = sheet.panel;
                float num = 0f;
                reveal.focused = panel?.focusController?.focusedElement as UnityEngine.UIElements.VisualElement;
                // An inset is measured only for a focused TextField (or an element inside one)
                // within this sheet while the sheet is displayed; in every other case num stays 0,
                // which removes any inset.
                if (reveal.focused != null && sheet.Contains(reveal.focused) && (reveal.focused is UnityEngine.UIElements.TextField || reveal.focused.GetFirstAncestorOfType<UnityEngine.UIElements.TextField>() != null) && sheet.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.Flex)
                {
                    float height = panel.visualTree.layout.height;
                    if (UITK.SimulatedKeyboardHeight > 0f)
                    {
                        // A positive SimulatedKeyboardHeight replaces the real keyboard
                        // measurement.
                        num = UITK.SimulatedKeyboardHeight;
                    }
                    else if (UnityEngine.TouchScreenKeyboard.visible && UnityEngine.Screen.height > 0 && !float.IsNaN(height))
                    {
                        // The keyboard area is in screen pixels and is scaled into panel units. An
                        // 800 px keyboard on a 2400 px screen with a 1200-unit panel gives 400.
                        num = UnityEngine.TouchScreenKeyboard.area.height * height / (float)UnityEngine.Screen.height;
                    }
                }
                // Changes under 1 unit are ignored. If the keyboard is up and focus moved to
                // another field, that field is still scrolled into view.
                if (UnityEngine.Mathf.Abs(num - applied) < 1f)
                {
                    if (num > 0f && reveal.focused != revealed)
                    {
                        Reveal(reveal.focused);
                    }
                    return;
                }
                // Sheets with an ExpandableBottomSheet instance get the inset through it; the
                // reveal waits 60 ms so the new layout is in place first.
                if (UR.UI.Foundation.ExpandableBottomSheet.TryGet(sheet, out var inst))
                {
                    applied = num;
                    inst.SetKeyboardInset(num);
                    if (num <= 0f)
                    {
                        revealed = null;
                        return;
                    }
                    UITK.Once(sheet, reveal.RevealAfterInset, 60L);
                    return;
                }
                // When the keyboard is gone, the saved styles are restored on the plain-sheet
                // path.
                if (num <= 0f)
                {
                    applied = 0f;
                    sheet.style.marginBottom = restMargin;
                    sheet.style.maxHeight = restMaxHeight;
                    revealed = null;
                    return;
                }
                // Styles are saved only when going from no inset to an inset, so later updates
                // while the keyboard is open do not save the inset values as the rest state.
                if (applied <= 0f)
                {
                    restMargin = sheet.style.marginBottom;
                    restMaxHeight = sheet.style.maxHeight;
                }
                applied = num;
                // The height available above the keyboard is the panel height minus the keyboard
                // minus ScreenTopInset, never under 120. For example, 1200 − 400 − 40 gives 760.
                float value = panel.visualTree.layout.height - num - UITK.ScreenTopInset;
                sheet.style.marginBottom = num;
                sheet.style.maxHeight = UnityEngine.Mathf.Max(120f, value);
                UITK.Once(sheet, reveal.RevealAfterResize, 60L);
            }

            /// <summary>
            /// Records the field even when nothing scrolls, which stops Update from revealing it
            /// again. When the field is inside sv, its top is scrolled to 8 units below the top of
            /// the view, clamped to the scroller's range.
            /// </summary>
            internal void Reveal(UnityEngine.UIElements.VisualElement field)
            {
                revealed = field;
                if (sv != null && field != null && ((UnityEngine.UIElements.VisualElement)(object)sv).contentContainer.Contains(field))
                {
                    float y = ((UnityEngine.UIElements.VisualElement)(object)sv).contentContainer.WorldToLocal(field.worldBound.position).y;
                    float value = y - 8f;
                    float num = UnityEngine.Mathf.Max(0f, sv.verticalScroller.highValue);
                    sv.scrollOffset = new UnityEngine.Vector2(sv.scrollOffset.x, UnityEngine.Mathf.Clamp(value, 0f, num));
                }
            }

            internal void OnDetach(UnityEngine.UIElements.DetachFromPanelEvent a)
            {
                tick.Pause();
            }

            internal void OnAttach(UnityEngine.UIElements.AttachToPanelEvent a)
            {
                tick.Resume();
            }
        }

        /// <summary>
        /// Holds the element focused when Update ran, so the delayed reveal targets that field even
        /// if focus changes during the 60 ms wait.
        /// </summary>
        private sealed class RevealClosure
        {
            public UnityEngine.UIElements.VisualElement focused;

            public KeyboardInsetState owner;

            internal void RevealAfterInset()
            {
                owner.Reveal(focused);
            }

            internal void RevealAfterResize()
            {
                owner.Reveal(focused);
            }
        }

        /// <summary>
        /// Card art for target. After loading, the sprite is cached by url, applied if target is
        /// still attached, and the temporary GameObject is destroyed.
        /// </summary>
        private sealed class CardArtState
        {
            public UnityEngine.UIElements.VisualElement target;

            public bool gray;

            public bool framedByStyle;

            public UnityEngine.UI.Image img;

            public string url;

            public global::Card card;

            public UnityEngine.GameObject go;

            internal void Apply(UnityEngine.Sprite sp)
            {
                // Grayscale art goes through UITK.Grayscale. Scale mode is forced to ScaleAndCrop
                // only when framedByStyle is false, leaving a stylesheet's mode otherwise.
                target.style.backgroundImage = gray ? new UnityEngine.UIElements.StyleBackground(UITK.Grayscale(sp)) : new UnityEngine.UIElements.StyleBackground(sp);
                if (!framedByStyle)
                {
                    target.style.unityBackgroundScaleMode = (UnityEngine.UIElements.StyleEnum<UnityEngine.ScaleMode>)UnityEngine.ScaleMode.ScaleAndCrop;
                }
            }

            internal void OnLoaded()
            {
                // A sprite that loaded is cached even when target has left the panel. Without one,
                // the clan fallback is applied, again only while attached.
                if (img != null && img.sprite != null)
                {
                    UITK.CardArtCachePut(url, img.sprite);
                    if (target.panel != null)
                    {
                        Apply(img.sprite);
                    }
                }
                else if (target.panel != null)
                {
                    UITK.ApplyClanFallback(target, card);
                }
                if (go != null)
                {
                    UnityEngine.Object.Destroy((UnityEngine.Object)(object)go);
                }
            }
        }

        private sealed class PodiumFxState
        {
            public UnityEngine.UIElements.Label c;

            /// <summary>
            /// Each run waits a random 1200 to 4199 ms, since the upper bound of the int Range is
            /// exclusive. It then adds one of two classes with equal chance, removes it 240 ms
            /// later and schedules the next run, so one call starts a repeating chain.
            /// </summary>
            internal void ScheduleNext()
            {
                ((UnityEngine.UIElements.VisualElement)c).schedule.Execute((Action)delegate
                {
                    string className = ((UnityEngine.Random.value < 0.5f) ? "rk-podium--fx-l" : "rk-podium--fx-r");
                    ((UnityEngine.UIElements.VisualElement)c).AddToClassList(className);
                    ((UnityEngine.UIElements.VisualElement)c).schedule.Execute((Action)delegate
                    {
                        ((UnityEngine.UIElements.VisualElement)c).RemoveFromClassList(className);
                    }).StartingIn(240L);
                    ScheduleNext();
                }).StartingIn((long)UnityEngine.Random.Range(1200, 4200));
            }
        }

        private sealed class TimeHeaderState
        {
            public UnityEngine.UIElements.Label time;

            public bool? night;

            public UnityEngine.UIElements.Label ico;

            public UnityEngine.UIElements.VisualElement host;

            public Action<bool> onDayNightChanged;

            /// <summary>
            /// Does nothing while DaytimeMng.Instance is null. The time text updates on every call.
            /// The icon and classes change only when the night flag differs from the stored one.
            /// </summary>
            internal void Refresh()
            {
                if (!(DaytimeMng.Instance == null))
                {
                    time.text = DaytimeMng.Instance.ClintCityTime();
                    bool flag = !DaytimeMng.Instance.IsDay();
                    bool? flag2 = night;
                    bool flag3 = flag;
                    // True when night is still null or holds a different value, which is how the
                    // nullable comparison is written out.
                    if (!((flag2.GetValueOrDefault() == flag3) & flag2.HasValue))
                    {
                        // The first run sets the icon and classes without calling
                        // onDayNightChanged; only later changes notify.
                        bool firstRun = !night.HasValue;
                        night = flag;
                        ico.text = (flag ? "\uf186" : "\uf185");
                        ico.EnableInClassList("fas", !flag);
                        host.EnableInClassList("night", flag);
                        if (!firstRun)
                        {
                            onDayNightChanged?.Invoke(flag);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Watches label l until its text overflows under ellipsis and no-wrap, then hands it to
        /// UITK.OneLine and detaches both callbacks.
        /// </summary>
        private sealed class OneLineState
        {
            public UnityEngine.UIElements.Label l;

            public UnityEngine.UIElements.EventCallback<UnityEngine.UIElements.GeometryChangedEvent> check;

            public UnityEngine.UIElements.EventCallback<UnityEngine.UIElements.ChangeEvent<string>> retext;

            internal void Unregister()
            {
                ((UnityEngine.UIElements.CallbackEventHandler)l).UnregisterCallback<UnityEngine.UIElements.GeometryChangedEvent>(check, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                ((UnityEngine.UIElements.CallbackEventHandler)l).UnregisterCallback<UnityEngine.UIElements.ChangeEvent<string>>(retext, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
            }

            internal void Check()
            {
                if (l.panel == null)
                {
                    return;
                }
                // A label that already carries OneLineClass needs no more watching.
                if (((UnityEngine.UIElements.VisualElement)(object)l).ClassListContains(OneLineClass))
                {
                    Unregister();
                    return;
                }
                UnityEngine.UIElements.IResolvedStyle resolvedStyle = ((UnityEngine.UIElements.VisualElement)(object)l).resolvedStyle;
                if (resolvedStyle.textOverflow == UnityEngine.UIElements.TextOverflow.Ellipsis && resolvedStyle.whiteSpace == UnityEngine.UIElements.WhiteSpace.NoWrap && !string.IsNullOrEmpty(((UnityEngine.UIElements.TextElement)(object)l).text) && ((UnityEngine.UIElements.VisualElement)(object)l).childCount <= 0)
                {
                    float width = ((UnityEngine.UIElements.VisualElement)(object)l).contentRect.width;
                    // Acts only on a real content width over 1 unit when the unconstrained text is
                    // more than 1 unit wider. Text 205 wide in a 200 box qualifies; 200.5 does
                    // not.
                    if (!float.IsNaN(width) && !(width <= 1f) && !(((UnityEngine.UIElements.TextElement)(object)l).MeasureTextSize(((UnityEngine.UIElements.TextElement)(object)l).text, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).x - width <= 1f))
                    {
                        Unregister();
                        UITK.OneLine(l);
                    }
                }
            }

            internal void OnGeometryChanged(UnityEngine.UIElements.GeometryChangedEvent a)
            {
                Check();
            }

            internal void OnTextChanged(UnityEngine.UIElements.ChangeEvent<string> e)
            {
                // ChangeEvent bubbles, so changes from other elements are filtered out. Check is
                // deferred so it measures after the new text has been laid out.
                if (e.target == l)
                {
                    ((UnityEngine.UIElements.VisualElement)(object)l).schedule.Execute((Action)Check);
                }
            }
        }

        /// <summary>
        /// A countdown that fills up to three number/unit slots from secondsLeft and calls onZero
        /// when it first reaches zero.
        /// </summary>
        private sealed class CountdownState
        {
            public Func<long> secondsLeft;

            public UnityEngine.UIElements.Label[] nums;

            public UnityEngine.UIElements.Label[] units;

            public bool compact;

            public UnityEngine.UIElements.VisualElement[] boxes;

            public bool fired;

            public Action onZero;

            internal void Tick()
            {
                UITK.axv counter;
                // Negative or missing time counts as 0, so a null secondsLeft shows zeros and
                // fires onZero.
                long num = System.Math.Max(0L, (secondsLeft != null) ? secondsLeft() : 0);
                // 93784 s gives 1 day; the remainder 7384 gives 2 hours, 3 minutes and 4 seconds.
                long num2 = num / 86400;
                long num3 = num % 86400 / 3600;
                long num4 = num % 3600 / 60;
                long num5 = num % 60;
                counter.n = 0;
                // Only the two largest units are shown, except between one hour and one day, where
                // non-compact mode also shows seconds. Days are not zero-padded, while the other
                // units are.
                if (num2 > 0)
                {
                    Put(num2.ToString(), global::T.@_("days"), ref counter);
                    Put(num3.ToString("00"), global::T.@_("hours"), ref counter);
                }
                else if (num3 > 0)
                {
                    Put(num3.ToString("00"), global::T.@_("hours"), ref counter);
                    Put(num4.ToString("00"), global::T.@_("minutes"), ref counter);
                    if (!compact)
                    {
                        Put(num5.ToString("00"), global::T.@_("seconds"), ref counter);
                    }
                }
                else
                {
                    Put(num4.ToString("00"), global::T.@_("minutes"), ref counter);
                    Put(num5.ToString("00"), global::T.@_("seconds"), ref counter);
                }
                // Slots beyond those filled are hidden; boxes, nums and units need at least three
                // entries.
                for (int i = 0; i < 3; i++)
                {
                    boxes[i].style.display = (UnityEngine.UIElements.StyleEnum<UnityEngine.UIElements.DisplayStyle>)((i < counter.n) ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None);
                }
                // onZero runs on the first tick that reaches zero; later zero ticks skip it while
                // fired is set.
                if (num == 0L && !fired)
                {
                    fired = true;
                    onZero?.Invoke();
                }
            }

            /// <summary>
            /// Writes into slot a.n and advances it. The counter is passed by ref so Tick sees each
            /// increment.
            /// </summary>
            internal void Put(string v, string unit, ref UITK.axv a)
            {
                nums[a.n].text = v;
                units[a.n].text = unit.ToUpper();
                int num = a.n;
                a.n = num + 1;
            }
        }

        private sealed partial class axy
        {
            public UnityEngine.UIElements.Label t;

            public UnityEngine.UIElements.Label run;

            /// <summary>
            /// Overflow amount: measured text width minus content width.
            /// </summary>
            public float shift;

            public UnityEngine.Color ink;

            public UnityEngine.UIElements.StyleColor ownInk;

            public UnityEngine.UIElements.StyleTextShadow ownShade;

            public UnityEngine.UIElements.TextShadow shade;

            public bool idleShowsLabel;

            public UnityEngine.UIElements.StyleLength ownW;

            public UnityEngine.UIElements.StyleLength ownH;

            public float parentW;

            public UnityEngine.UIElements.VisualElement clip;

            public MarqueeConductor.Runner runner;

            public UnityEngine.UIElements.IVisualElementScheduledItem tick;

            public UnityEngine.UIElements.VisualElement watched;

            /// <summary>
            /// While attached with text, measures how far the text overflows its content width.
            /// Text 240 wide in a 200 box gives a shift of 40; then hnh runs if run is null,
            /// otherwise run's text is refreshed. No overflow, no text or detachment calls hni when
            /// run exists.
            /// </summary>
            internal void Check()
            {
                if (!(t.panel == null) && !string.IsNullOrEmpty(((UnityEngine.UIElements.TextElement)(object)t).text))
                {
                    float width = ((UnityEngine.UIElements.VisualElement)(object)t).contentRect.width;
                    if (!float.IsNaN(width) && !(width <= 1f))
                    {
                        float num = ((UnityEngine.UIElements.TextElement)(object)t).MeasureTextSize(((UnityEngine.UIElements.TextElement)(object)t).text, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).x - width;
                        if (num > 1f)
                        {
                            shift = num;
                            if (run == null)
                            {
                                hnh();
                            }
                            else
                            {
                                run.text = ((UnityEngine.UIElements.TextElement)(object)t).text;
                            }
                        }
                        else if (run != null)
                        {
                            hni();
                        }
                    }
                }
                else if (run != null)
                {
                    hni();
                }
            }
        }
    }
}
