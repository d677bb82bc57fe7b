/*
 * Checks that constructing PDF_Drawer throws a plain Exception whose French message says the PDF
 * library is not operational.
 */
using System;
using pelroVo.WindowsForms;
using Xunit;

namespace pelroVo.Tests
{
    public class WindowsFormsTests
    {
        [Fact]
        public void PDF_Drawer_is_refused_by_the_PDF_library_unlock_check()
        {
            var vEx = Assert.Throws<Exception>(() => new PDF_Drawer());
            Assert.Equal("La librairie PDF n'est pas opérationnelle", vEx.Message);
        }
    }
}
