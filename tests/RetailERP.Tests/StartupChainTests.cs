using RetailERP.Presentation.BackOffice.Composition;
namespace RetailERP.Tests;
public sealed class StartupChainTests
{
    [Fact]
    public void Probe()
    {
        var sp = BackOfficeCompositionRoot.Build();
        Assert.NotNull(sp);
    }
}
