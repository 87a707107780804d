/*
 * Re-measures an auto-sized SdkStack and then lets the form lay out, either plainly or while
 * resizing one fill control so the stack exactly fills the form's client height.
 */
using System;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// Keeps an auto-sized DPI stack synchronized with WinForms layout. The content stack grows
    /// after events such as login errors, so its new height must be read after PerformLayout.
    /// </summary>
    internal static class ElsaZaFormLayout
    {
        internal static void Relayout(Form form, SdkStack stack)
        {
            if (form == null || stack == null) return;
            if (form.IsDisposed || form.Disposing) return;
            stack.ApplyThemeScale();
            // A stack that was never given a width takes the client width, floored at 120; a
            // client width of 80 gives 120.
            if (stack.Width <= 0) stack.Width = Math.Max(120, form.ClientSize.Width);
            stack.StretchChildren();
            stack.RecalculateHeight();
            form.PerformLayout();
        }

        internal static void RelayoutFilling(
            Form form,
            SdkStack stack,
            Control fill,
            int minFillHeight,
            ref bool busy)
        {
            if (form == null || stack == null || fill == null) return;
            if (form.IsDisposed || form.Disposing) return;
            // The caller owns this flag, passed by ref, so a call arriving while an earlier one is
            // still running returns without doing anything.
            if (busy) return;
            busy = true;
            try
            {
                stack.ApplyThemeScale();
                if (stack.Width <= 0) stack.Width = Math.Max(120, form.ClientSize.Width);
                SetFillHeight(stack, fill, minFillHeight);
                // The difference between the client height and the stack's outer height; for
                // example, 600 − 540 − 20 gives 40, and the fill grows by 40, while a negative
                // value shrinks it no lower than minFillHeight.
                int residual = form.ClientSize.Height - stack.Height - stack.Margin.Vertical;
                if (residual != 0)
                {
                    SetFillHeight(stack, fill, Math.Max(minFillHeight, fill.Height + residual));
                }
                form.PerformLayout();
            }
            finally
            {
                // Cleared in finally so that an exception during layout does not leave later calls
                // blocked.
                busy = false;
            }
        }

        /// <summary>
        /// Clamps the height to at least 1, re-measures the fill's direct parent when that parent
        /// is a nested SdkStack, then re-measures the outer stack so its height reflects the
        /// change.
        /// </summary>
        private static void SetFillHeight(SdkStack stack, Control fill, int height)
        {
            int boundedHeight = Math.Max(1, height);
            if (fill.Height != boundedHeight) fill.Height = boundedHeight;
            var parentStack = fill.Parent as SdkStack;
            if (parentStack != null) parentStack.RecalculateHeight();
            stack.StretchChildren();
            stack.RecalculateHeight();
        }
    }
}
