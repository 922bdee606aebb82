// Replacement for the Enterprise Library validation results (not served by a registry).
namespace Microsoft.Practices.EnterpriseLibrary.Validation
{
    using System.Collections;
    using System.Collections.Generic;

    public class ValidationResult
    {
        public ValidationResult(string message, string key)
        {
            this.Message = message;
            this.Key = key;
        }

        public string Key { get; private set; }

        public string Message { get; private set; }
    }

    public class ValidationResults : IEnumerable<ValidationResult>
    {
        private readonly List<ValidationResult> results = new List<ValidationResult>();

        /// <summary>
        /// True when no result was added
        /// </summary>
        public bool IsValid
        {
            get { return this.results.Count == 0; }
        }

        public void AddResult(ValidationResult result)
        {
            this.results.Add(result);
        }

        public IEnumerator<ValidationResult> GetEnumerator()
        {
            return this.results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
