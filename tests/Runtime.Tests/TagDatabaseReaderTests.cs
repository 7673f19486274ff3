/*
 * Checks that TagDatabaseReader accepts a top-level array, an object holding a tags array, or a
 * single tag object, with property names in camelCase or PascalCase. It also checks that a missing
 * file throws the FileNotFoundException that Program catches. The last test checks that the
 * default resolved path holds three tags, in the order Float32, Int16, Boolean.
 */
using System.IO;
using System.Linq;
using Runtime.Modules.OPCServer.Services;
using Xunit;

namespace Runtime.Tests
{
    public class TagDatabaseReaderTests
    {
        [Theory]
        [InlineData("""[{"name": "Speed", "address": "40001", "dataType": "Int16"}]""")]
        [InlineData("""{"tags": [{"Name": "Speed", "Address": "40001", "DataType": "Int16"}]}""")]
        [InlineData("""{"Name": "Speed", "Address": "40001", "DataType": "Int16"}""")]
        public void Read_AcceptsArrayTagsObjectAndSingleTag(string json)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);

            var tag = Assert.Single(TagDatabaseReader.Read(path));
            File.Delete(path);

            Assert.Equal(("Speed", "40001", "Int16"), (tag.Name, tag.Address, tag.DataType));
        }

        [Fact]
        public void Read_MissingFile_Throws()
        {
            Assert.Throws<FileNotFoundException>(() => TagDatabaseReader.Read(Path.Combine(Path.GetTempPath(), "no-such-tags.json")));
        }

        [Fact]
        public void ResolvePath_FindsShippedTags()
        {
            var tags = TagDatabaseReader.Read(TagDatabaseReader.ResolvePath());

            Assert.Equal(new[] { "Float32", "Int16", "Boolean" }, tags.Select(t => t.DataType));
        }
    }
}
