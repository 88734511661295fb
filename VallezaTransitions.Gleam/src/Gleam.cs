/*
 * Animates a transition by sliding the new image across a copy of the old one and painting each
 * frame onto the main form. SetParameters reads key=value pairs into the step width, frame delay
 * and direction that Invoke then uses. Invoke runs the loop for the chosen direction: it draws the
 * new image at the current offset on a fresh copy of the old image, paints that copy, sleeps, and
 * moves the offset by the step width until the new image has passed the far edge. It then repaints
 * the old image and, if merge is set, passes the new image to MergeImage. Errors in either method
 * go to ProcessingError subscribers rather than being thrown.
 */
using System;
using System.Collections.Generic;
using Valleza.Interfaces;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace Valleza.Transitions
{
	/// <summary>
	/// Direction the new image travels in; SetParameters matches these names without regard to
	/// case.
	/// </summary>
	public enum EffectOptions
	{
		BottomToTop,TopToBottom,
		RightToLeft,LeftToRight
	}

	public class Gleam: TransitionBase
	{
		//effect parameters
		private int StepWidth=10;
		/// <summary>
		/// Milliseconds passed to Thread.Sleep between frames.
		/// </summary>
		private int Delay=10;
		private EffectOptions EffectOption=EffectOptions.RightToLeft;
		//EventHandler
		private event EventHandler<ProcessingErrorEventArgs> ProcessingErrorEvent;
		//implement base class event
		public override event EventHandler<ProcessingErrorEventArgs> ProcessingError
		{
			add {ProcessingErrorEvent+=value;}
			remove {ProcessingErrorEvent-=value;}
		}

		#region Property

		/// <summary>
		/// 效果说明
		/// </summary>
		public override string Info
		{
			get {return "Gleam transition effect.";}
		}

		/// <summary>
		/// 参数说明，以及排序
		/// </summary>
		public override IList<string> ParameterInfo
		{
			get
			{
				//以键值对的形式返回效果参数，排序
				List<String> parameterInfoList=new List<string>();
				parameterInfoList.Add("StepWidth: integer");
				parameterInfoList.Add("Delay: integer");
				parameterInfoList.Add("EffectOption: LeftToRight | RightToLeft | TopToBottom | BottomToTop");
				// The list is sorted alphabetically, so it reads Delay, EffectOption, StepWidth
				// whatever order the entries were added in.
				parameterInfoList.Sort();
				
				return parameterInfoList;
			}
		}

		#endregion

		#region SetParameters
		/// <summary>
		/// 设置参数
		/// </summary>
		/// <param name="parameters">参数字符串</param>
		/// <returns>true, false</returns>
		public override bool SetParameters(string parameters)
		{
			//默认返回成功
			bool isSucceed=true;

			//为空则返回失败
			if(String.IsNullOrEmpty(parameters))
				return false;
			
			//进行异常处理
			try
			{
				//使用特定分隔符分割，返回字符串集合
				IList<string> parameterList=TransitionBase.SplitParameters(parameters);
				
				//循环列表
				String[] keyValue;
				// An entry that is empty, or that does not split into two non-empty parts, is
				// skipped without making the result false.
				foreach(String parameter in parameterList)
				{
					//参数非空
					if(!String.IsNullOrEmpty(parameter))
					{
						//以=为分割符拆分每个元素，再次转化为集合
						keyValue=TransitionBase.SplitKeyValue(parameter);
						
						//2个(键/值对)，都不为空
						if(keyValue.Length==2
						   && !String.IsNullOrEmpty(keyValue[0])
						   && !String.IsNullOrEmpty(keyValue[1]))
						{

							// The key is trimmed and upper-cased before matching, so " stepwidth "
							// matches; the value is passed on as it is.
							switch(keyValue[0].ToUpper().Trim())
							{
								case "STEPWIDTH":
									StepWidth=TransitionBase.ParseValue(keyValue[1]
									                                    ,StepWidth
									                                    ,TransitionBase.ScaleOptions.NoLess);
									break;
								case "DELAY":
									Delay=TransitionBase.ParseValue(keyValue[1]
									                                ,Delay
									                                ,TransitionBase.ScaleOptions.NoLess);
									break;
								case "EFFECTOPTION":
									// Enum.Parse throws for a name that is not in EffectOptions;
									// the catch then returns false, and keys handled before this
									// one keep their new values.
									EffectOption=(EffectOptions)Enum.Parse(typeof(EffectOptions),keyValue[1],true);
									break;
									//非法的，返回失败
								default:
									// An unknown key makes the result false, but the loop goes on,
									// so valid keys after it are still applied.
									isSucceed=false;
									break;
							}
						}
					}
				}
			}
				//专门处理的 SetParameters
			catch(Exception ex)
			{
				isSucceed=false;
				
				if(ProcessingErrorEvent!=null)
					ProcessingErrorEvent(this,new ProcessingErrorEventArgs("SetParameters",ex));
			}
			
			return isSucceed;
		}
		#endregion
		
		#region Invoke
		public override void Invoke(Image orgImage, Image newImage, bool merge)
		{
			// With empty bounds nothing is painted and no merge happens.
			if(Bounds.IsEmpty)
				return;

			try
			{			
				Graphics targetImage=MainForm.CreateGraphics();
				
				//left-right
				if (this.EffectOption == EffectOptions.LeftToRight)
				{
					//left-right process start
					int aCurrentIndex = -newImage.Width;
					
					// Example: with a new image 100 wide, Bounds 400 wide and step 10, the offsets
					// are -100, -90 … 390, which is fifty frames, starting fully off the left
					// edge.
					while (aCurrentIndex < Bounds.Width)
					{						
						// Each frame starts from a fresh copy of the old image, so earlier
						// positions of the new image do not trail behind it.
						Image img = new Bitmap(orgImage);
						
						using (Graphics gr = Graphics.FromImage(img))
						{
							// The new image is centred vertically: with a Bounds height of 300 and
							// an image height of 100, it is drawn at y=100.
							gr.DrawImage(newImage, aCurrentIndex, (Bounds.Height - newImage.Height) / 2);
							
						}						
						PaintBufferToForm(targetImage, img, true);
						
						Thread.Sleep(Delay);
						
						aCurrentIndex += this.StepWidth;

					}
					//left-right process end

				}
				
				//right-left
				if (this.EffectOption == EffectOptions.RightToLeft)
				{					
					//right-left process start
					int aCurrentIndex = Bounds.Width;
					// Starting at Bounds.Width puts the image just past the right edge, as
					// left-to-right starts just past the left one.
					while (aCurrentIndex > -newImage.Width)
					{						
						Image img = new Bitmap(orgImage);
						
						using (Graphics gr = Graphics.FromImage(img))
						{
							gr.DrawImage(newImage, aCurrentIndex, (Bounds.Height - newImage.Height) / 2);
							
						}						
						PaintBufferToForm(targetImage, img, true);
						
						Thread.Sleep(Delay);
						
						aCurrentIndex -= this.StepWidth;
					}
					//right-left process end
				}
				
						
				//top-bottom
				if (this.EffectOption == EffectOptions.TopToBottom)
				{					
					//top-bottom process start
					int aCurrentIndex = -newImage.Height;
					
					while (aCurrentIndex < Bounds.Height)
					{						
						Image img = new Bitmap(orgImage);
						
						using (Graphics gr = Graphics.FromImage(img))
						{
							// In the vertical cases the image is centred horizontally, and the
							// offset moves it along the height instead.
							gr.DrawImage(newImage, (Bounds.Width - newImage.Width) / 2, aCurrentIndex);
							
						}						
						PaintBufferToForm(targetImage, img, true);
						
						Thread.Sleep(Delay);
						
						aCurrentIndex += this.StepWidth;
					}
					//top-bottom process end					
				}
				
				//bottom-top
				if (this.EffectOption == EffectOptions.BottomToTop)
				{
					//bottom-top process start
					int aCurrentIndex = Bounds.Height;
					while (aCurrentIndex > -newImage.Height)
					{						
						Image img = new Bitmap(orgImage);
						
						using (Graphics gr = Graphics.FromImage(img))
						{
							gr.DrawImage(newImage, (Bounds.Width - newImage.Width) / 2, aCurrentIndex);
							
						}						
						PaintBufferToForm(targetImage, img, true);
						
						Thread.Sleep(Delay);
						
						aCurrentIndex -= this.StepWidth;
					}
					//bottom-top process end
				}
				

				// Once the loop ends, the old image is painted again, so the last sliding frame
				// does not stay on the form.
				PaintBufferToForm(targetImage, orgImage, false);
				
				if (merge)
				{
					this.MergeImage(newImage);      //important!
				}
				
				if (targetImage != null)
				{
					targetImage.Dispose();
				}
			
			}
			catch(Exception ex)
			{
				// The error is raised only when a handler is subscribed; otherwise the exception
				// is swallowed here.
				if(ProcessingErrorEvent!=null)
					ProcessingErrorEvent(this,new ProcessingErrorEventArgs("Invoke",ex));
			}
		}
		#endregion
		
		

		#region ContructorFunction

		/// <summary>
		/// Initializes a new instance of the <see cref="Gleam"/> class.
		/// </summary>
		public Gleam()
		{
		}
		
		#endregion
	}
	
}
