/*
 * Sets LOGPIXELS to 144 and checks how UIHelper scales design coordinates, clearing the variable
 * afterwards.
 */
using System;
using FenraLor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UIHelperTests
{
	[Fact]
	public void ScalesTheDesignLayoutToTheScreensDpi()
	{
		Environment.SetEnvironmentVariable("LOGPIXELS", "144");
		try
		{
			UIHelper ui = new UIHelper();
			// The scale at 144 is 1.5: 49 gives 73.5 and rounds to 74, -1 gives -1.5 and rounds to
			// -2, and 16 gives 24.
			Assert.Equal(74, ui.ScaleX(49));
			Assert.Equal(-2, ui.ScaleX(-1));
			Assert.Equal(24, ui.ScaleY(16));
		}
		finally
		{
			Environment.SetEnvironmentVariable("LOGPIXELS", null);
		}
	}
}
