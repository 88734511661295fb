/*
 * Holds one fixed code string, set when an instance is created.
 */
using System;

namespace Constants
{
	internal class ModelCode
	{
		public String Code;
		public ModelCode()
		{
			Code = "6419F";
		}
	}
}
