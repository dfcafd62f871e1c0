/*
 * Covers three utilities: rank selection with QuickSelect on a float buffer, the
 * wildcard-mask-to-regex conversion used to match window names, and exception propagation from
 * parallel workers and tasks.
 */
using System;
using System.Text.RegularExpressions;
using IxriVia.Data.Sorting;
using IxriVia.Threading.Tasks;
using IxriVia.Utilities;
using Xunit;

namespace IxriVia.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public unsafe void QuickSelectIsOneBasedFromTheLargest()
        {
            // Sorted from the largest, the values are 9, 6, 5, 5, 4, 3, 2, 1, 1, so ranks 1, 5 and
            // 9 give 9, 4 and 1. The second argument is the last index, not the count.
            float[] values = { 3, 1, 4, 1, 5, 9, 2, 6, 5 };
            fixed (float* p = values)
            {
                Assert.Equal(9f, SortUtils.QuickSelect(p, values.Length - 1, 1));
                Assert.Equal(4f, SortUtils.QuickSelect(p, values.Length - 1, 5));
                Assert.Equal(1f, SortUtils.QuickSelect(p, values.Length - 1, 9));
            }
        }

        [Fact]
        public void WildcardMaskFindsImageWindowsByName()
        {
            // '?' becomes .{1}, '.' is escaped, '*' becomes .*, and the whole is anchored with ^
            // and $. A mask that starts with '*' gets no ^, so "*mask" gives ".*mask$".
            var pattern = StringUtils.WildcardMaskToRegularExpression("img?.*");
            Assert.Equal(@"^img.{1}\..*$", pattern);
            var re = new Regex(pattern, RegexOptions.IgnoreCase);
            Assert.True(re.IsMatch("IMG1.tif"));
            Assert.False(re.IsMatch("img.tif"));
            Assert.False(re.IsMatch("my img1.tif"));
            Assert.Equal(".*mask$", StringUtils.WildcardMaskToRegularExpression("*mask"));
            Assert.DoesNotMatch(StringUtils.WildcardMaskToRegularExpression("scene.png"), "scene.png.bak");
            Assert.DoesNotMatch(StringUtils.WildcardMaskToRegularExpression("?mg1.tif"), "my img1.tif");
        }

        [Fact]
        public void ParallelWorkerExceptionsReachTheCaller()
        {
            // Assert.Throws demands the exact type, so the worker's InvalidOperationException must
            // reach the caller unwrapped, and the same holds for Task.Result below.
            Assert.Throws<InvalidOperationException>(() => MyParallel.Invoke(() => { }, () => { throw new InvalidOperationException(); }));
            var task = Task<int>.Factory.StartNew(() => { throw new InvalidOperationException(); });
            Assert.Throws<InvalidOperationException>(() => task.Result);
        }
    }
}
