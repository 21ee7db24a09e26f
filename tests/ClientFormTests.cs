using System;
using Cytanor.Com.BaseUtil.UI;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class ClientFormTests
    {
        class PostingForm : ClientForm
        {
            public void Post(Delegate method, params object[] args)
            {
                PostMessage(method, args);
            }
        }

        [Fact]
        public void PostMessageOnADisposedFormRunsTheDelegate()
        {
            var form = new PostingForm();
            form.Show();
            form.Close();
            form.Dispose();

            string got = null;
            form.Post(new Action<string>(s => got = s), "ran");
            Assert.Equal("ran", got);
        }
    }
}
