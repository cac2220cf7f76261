using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZallaNix.UIForm;

namespace ZallaNix.Tests
{
    public class UIFormTests
    {
        [Fact]
        public void RenameRejectsADuplicateNameUntilTheNameIsChanged()
        {
            var vm = new RenameViewModel("Rename", "Panel A", new List<string> { "Feeder 1" });
            var changed = new List<string>();
            vm.ErrorsChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.False(vm.HasErrors);

            vm.TextName = "feeder 1";
            Assert.True(vm.HasErrors);
            Assert.Equal(new[] { "That name already exists." }, vm.GetErrors(nameof(RenameViewModel.TextName)).Cast<string>());
            Assert.Equal("That name already exists.", vm.ErrorText);

            vm.TextName = "Feeder 2";
            Assert.False(vm.HasErrors);
            Assert.Null(vm.GetErrors(nameof(RenameViewModel.TextName)));
            Assert.Equal(new[] { "TextName", "TextName" }, changed);
        }
    }
}
