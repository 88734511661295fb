/*
 * Animates a flip from one image to another on the main form: the old image is squeezed along one
 * axis almost to nothing, then the new image grows back out along the same axis. SetParameters
 * fills the step, delay, ramp-out and axis fields that Invoke's two frame loops read. Errors in
 * either public method are reported through ProcessingError instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Valleza.Interfaces;

namespace Valleza.Transitions
{
	#region Enums

	/// <summary>
	/// Options for which way the Effect will flip
	/// </summary>
	public enum EffectOptions
	{
		Horizontal = 0,
		Vertical
	}

	#endregion

	/// <summary>
	/// Simple flip transition effect.
	/// </summary>
	/// <remarks>
	/// Setup as MergeTransition in order to get appealing results.
	/// </remarks>
	public class Flip : TransitionBase
	{
		#region Fields

		/// <summary>
		/// StepWidth is the per-frame scale change below RampOut; StepWidthRampOut is the change
		/// used at or above RampOut.
		/// </summary>
		private float StepWidth;
		private float StepWidthRampOut;
		private float StartScale;
		private float EndScale;
		private float RampOut;
		private int Delay;
		private EffectOptions EffectOption;

		/// <summary>
		/// With these defaults the shrink goes from 1.0 by 0.05 per frame to about 0.8, then by 0.2
		/// per frame until below 0.01, sleeping 10 ms per frame.
		/// </summary>
		public Flip()
		{
			StepWidth = 0.2f;
			StepWidthRampOut = 0.05f;
			StartScale = 1.0f;
			EndScale = 0.01f;
			RampOut = 0.8f;
			Delay = 10;
			EffectOption = EffectOptions.Vertical;
		}

		#endregion Fields

		#region Events

		public override event EventHandler<ProcessingErrorEventArgs> ProcessingError;

		#endregion Events

		#region Properties

		public override string Info
		{
			get { return "Simple flip transition effect."; }
		}

		public override IList<string> ParameterInfo
		{
			get
			{
				// A new list is built and sorted alphabetically on each read.
				List<string> l = new List<string>();
				l.Add("StepWidth: decimal (0.0 - 1.0)");
				l.Add("StepWidthRampOut: decimal (0.0 - 1.0)");
				l.Add("RampOut: decimal (0.0 - 0.99)");
				l.Add("Delay: integer");
				l.Add("EffectOption: Horizontal | Vertical");
				l.Sort();
				return l;
			}
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Returns false for null or empty input, an unknown key, or a thrown parse error; blank
		/// entries and entries missing a key or value are skipped, and fields set before a failure
		/// keep their new values.
		/// </summary>
		public override bool SetParameters(string parameters)
		{
			bool isValid = true;

			if (string.IsNullOrEmpty(parameters))
			{
				return false;
			}

			try
			{
				IList<string> paraList = SplitParameters(parameters);

				foreach (string para in paraList)
				{
					if (string.IsNullOrEmpty(para))
					{
						continue;
					}

					string[] keyValue = SplitKeyValue(para);

					if (keyValue.Length != 2 || string.IsNullOrEmpty(keyValue[0]) || string.IsNullOrEmpty(keyValue[1]))
					{
						// Key with no value
						continue;
					}

					// Keys are compared after ToUpper and Trim, so " delay " and "Delay" both set
					// Delay.
					switch (keyValue[0].ToUpper().Trim())
					{
						// A step of 0.0 is taken as the smallest step, 0.01, so that a flip ends.
						case "STEPWIDTH":
							StepWidth = Math.Max(0.01f, ParseValue(keyValue[1], StepWidth, ScaleOptions.Multiplied100));
							break;
						case "STEPWIDTHRAMPOUT":
							StepWidthRampOut = ParseValue(keyValue[1], StepWidthRampOut, ScaleOptions.NoLess);
							break;
						case "DELAY":
							Delay = ParseValue(keyValue[1], Delay, ScaleOptions.Multiplied100);
							break;
						case "EFFECTOPTION":
							// An unknown option makes Enum.Parse throw, which the catch turns into
							// false plus a ProcessingError event.
							EffectOption = (EffectOptions)Enum.Parse(typeof(EffectOptions), keyValue[1], true);
							break;
						case "RAMPOUT":
							RampOut = ParseValue(keyValue[1], RampOut);
							break;
						default:
							isValid = false;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				isValid = false;

				if (ProcessingError != null)
				{
					ProcessingError(this, new ProcessingErrorEventArgs("SetParameters", ex));
				}
			}
			return isValid;
		}

		/// <summary>
		/// Entry point for the Invoke call.
		/// </summary>
		/// <note>Should never extend beyond bounds.</note>
		public override void Invoke(Image orgImage, Image newImage, bool merge)
		{
			// An empty Bounds returns without painting or merging.
			Rectangle r = Bounds;

			if (r.IsEmpty)
			{
				return;
			}

			try
			{
				using (Graphics g = MainForm.CreateGraphics())
				{
					for (float i = StartScale; i >= EndScale; )
					{
						// Each frame starts from a fresh copy of BackgroundImage, so larger
						// earlier frames do not show around the smaller one.
						Image tempImg = new Bitmap(BackgroundImage);
						using (Graphics tempGraphics = Graphics.FromImage(tempImg))
						{
							Matrix m = GetMatrix(i);

							tempGraphics.Transform = m;
							tempGraphics.DrawImage(orgImage, 0, 0);
						}

						PaintBufferToForm(g, tempImg, true);

						Thread.Sleep(Delay);

						if (i >= RampOut)
						{
							i -= StepWidthRampOut;
						}
						else
						{
							i -= StepWidth;
						}
					}

					// The grow phase mirrors the shrink with the new image, from 0.01 up in
					// StepWidth steps, then in fine steps once at RampOut, until past 1.0.
					for (float i = EndScale; i <= StartScale; )
					{
						Image tempImg = new Bitmap(BackgroundImage);
						using (Graphics tempGraphics = Graphics.FromImage(tempImg))
						{
							Matrix m = GetMatrix(i);

							tempGraphics.Transform = m;
							tempGraphics.DrawImage(newImage, 0, 0);
						}

						PaintBufferToForm(g, tempImg, true);

						Thread.Sleep(Delay);

						if (i >= RampOut)
						{
							i += StepWidthRampOut;
						}
						else
						{
							i += StepWidth;
						}
					}

					// Float steps rarely land on exactly 1.0, so the new image is painted once
					// more unscaled as the final frame.
					PaintBufferToForm(g, newImage, false);

					if (merge)
					{
						MergeImage(newImage);
					}
				}
			}
			catch (Exception ex)
			{
				if (ProcessingError != null)
				{
					ProcessingError(this, new ProcessingErrorEventArgs("Invoke", ex));
				}
			}
		}

		/// <summary>
		/// Gets the Matrix needed to transform the desired GDI+ drawing operation
		/// </summary>
		/// <param name="i">Scale factor of the flipped axis</param>
		private Matrix GetMatrix(float i)
		{
			int width = Bounds.Width;
			int height = Bounds.Height;

			// A zero factor would give a non-invertible matrix.
			if (i == 0)
			{
				// Never scale by 0
				i = 0.01f;
			}

			Matrix m = new Matrix();
			// Scale is prepended, so points are scaled first and then shifted to centre the scaled
			// axis: with a width of 400 and i of 0.5, the image spans 200 pixels starting at x
			// 100.
			m.Translate(EffectOption != EffectOptions.Horizontal ? 0 : (width - (Bounds.Width * i)) / 2, EffectOption != EffectOptions.Vertical ? 0 : (height - (Bounds.Height * i)) / 2);
			m.Scale(EffectOption == EffectOptions.Horizontal ? i : 1, EffectOption == EffectOptions.Vertical ? i : 1);

			return m;
		}

		#endregion Methods
	}
}
