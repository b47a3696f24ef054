using Xunit;
namespace AStockFloatWatch.Tests { public class Smoke { [Fact] public void Runs() { Assert.Equal("sh600000", SymbolNormalizer.Normalize("600000")); } } }
