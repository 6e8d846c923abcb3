/*
 * Shows the main form, pumps pending messages once so that showing completes, and checks its
 * visibility and starting state label before closing it.
 */
using System.Windows.Forms;
using Xunit;

namespace CrashCart.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowOpensAndCloses()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.Equal("New assessment", form.Controls.Find("stateLabel", true)[0].Text);
                form.Close();
            }
        }
    }
}
