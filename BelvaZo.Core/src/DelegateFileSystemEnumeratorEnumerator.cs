/*
 * Adapts the framework's FileSystemEnumerator to caller-supplied delegates. A transform turns each
 * raw entry into a TResult, and two optional predicates choose which entries are yielded and which
 * folders are descended into. A predicate left null is treated as accepting every entry.
 */
using System.IO;
using System.IO.Enumeration;

namespace BelvaZo.Core
{
    public class DelegateFileSystemEnumeratorEnumerator<TResult> : FileSystemEnumerator<TResult>
    {
        readonly FindTransform _transform;

        public FindPredicate ShouldIncludePredicate { get; set; }
        public FindPredicate ShouldRecursePredicate { get; set; }

        public DelegateFileSystemEnumeratorEnumerator(string directory, FindTransform findTransform) : this(directory, findTransform, FileSystemEnumerationContext.DEFAULT_ENUMERATION_OPTIONS)
        {
        }
         
        public DelegateFileSystemEnumeratorEnumerator(string directory, FindTransform findTransform, EnumerationOptions options) : base(directory, options)
        {
            _transform = findTransform;
        }

        /// <summary>
        /// Entries arrive by ref because FileSystemEntry is a ref struct that is only valid during
        /// the callback, so a result must copy whatever it needs from it.
        /// </summary>
        public delegate bool FindPredicate(ref FileSystemEntry entry);
        public delegate TResult FindTransform(ref FileSystemEntry entry);

        protected override TResult TransformEntry(ref FileSystemEntry entry)
            => _transform(ref entry);

        protected override bool ShouldRecurseIntoEntry(ref FileSystemEntry entry)
            => ShouldRecursePredicate?.Invoke(ref entry) ?? true;
        protected override bool ShouldIncludeEntry(ref FileSystemEntry entry)
            => ShouldIncludePredicate?.Invoke(ref entry) ?? true;
    }
}
