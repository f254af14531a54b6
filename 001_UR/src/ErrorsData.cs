using System.Collections.Generic;

/// <summary>
/// A list of errors.
/// when passing login/password for example, we often have errors related to each field
/// </summary>
public class ErrorsData {
    private List<Error> errors;
    public List<Error> Errors { get { return this.errors; } }

    /// <summary>
    /// Initializes a new instance of the <see cref="ErrorsData"/> class.
    /// This instance will be empty.
    /// </summary>
    public ErrorsData() {
        this.errors = new List<Error>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ErrorsData"/> class.
    /// Restores an ErrorsData instance from a Data JSON structure.
    /// </summary>
    /// <param name="er">The raw error entries.</param>
    public ErrorsData(List<object> er) {
        // Each entry goes through Data(object), so an entry that is not a dictionary becomes an
        // Error with default fields instead of throwing.
        this.errors = new List<Error>();

        foreach(object erI in er) {
            this.errors.Add(new Error(new Data(erI)));
        }

    }

    /// <summary>
    /// Adds an error to the list.
    /// </summary>
    /// <param name="e">The Error to be added</param>
    public void AddError(Error e) {
        this.errors.Add(e);
    }

    /// <summary>
    /// Returns true if there is at least one error in the list.
    /// </summary>
    /// <returns>True if there is at least one error.</returns>
    public bool HasErrors() {
        // The null check covers subclasses or callers that may have swapped the list.
        return this.errors != null && this.errors.Count > 0;
    }

    /// <summary>
    /// Returns the list of Error.
    /// </summary>
    /// <returns>The list of Error.</returns>
    public List<Error> GetErrors() {
        return this.errors;
    }

}
