/*
 * Holds the shared identifier strings used to classify drawn objects and the lookup tables behind
 * category and language choices. SignCategories maps each category name to an editable flag and
 * the identifier its items carry. Paired categories share an identifier and differ only in that
 * flag. Sign_Elements_Text shares the non-editable sign-element settings. LanguageItems pairs
 * display names with culture codes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CadDash
{
    public static class Constants
    {
        /// <summary>
        /// This identifier is used to define the type of entity this object is. E.g. RoadSign_01.
        /// </summary>
        public const string TypeIdentifierKey = "Type";

        public const string SignpostIdentifier = "Signpost";
        public const string SignIdentifier = "Sign";
        public const string ConnectionLineIdentifier = "SignConnectionLine";
        public const string SignElementIdentifier = "SignElement";
        public const string RoadMarkingIdentifier = "RoadMarking";
        public const string MarkerPostIdentifier = "MarkerPost";

        public const string ImagesFolder = "_Images";

        /// <summary>
        /// All nine enum values have exactly one entry, so lookup by any SignCategoryName finds a
        /// value; SignCategory is read-only after construction.
        /// </summary>
        public static readonly IReadOnlyDictionary<SignCategoryName, SignCategory> SignCategories = new Dictionary<SignCategoryName, SignCategory>
        {
            { SignCategoryName.Signs, new SignCategory(false, SignIdentifier) },
            { SignCategoryName.Signs_Editable, new SignCategory(true, SignIdentifier) },
            { SignCategoryName.Sign_Elements, new SignCategory(false, SignElementIdentifier) },
            { SignCategoryName.Sign_Elements_Editable, new SignCategory(true, SignElementIdentifier) },
            { SignCategoryName.Sign_Elements_Text, new SignCategory(false, SignElementIdentifier) },
            { SignCategoryName.Road_Markings, new SignCategory(false, RoadMarkingIdentifier) },
            { SignCategoryName.Road_Markings_Editable, new SignCategory(true, RoadMarkingIdentifier) },
            { SignCategoryName.Marker_Posts, new SignCategory(false, MarkerPostIdentifier) },
            { SignCategoryName.Marker_Posts_Editable, new SignCategory(true, MarkerPostIdentifier) }
        };

        /// <summary>
        /// The list itself cannot change, but Name and Code have public setters, so items can still
        /// be edited in place.
        /// </summary>
        public static readonly ReadOnlyCollection<LanguageItem> LanguageItems = new ReadOnlyCollection<LanguageItem>(new List<LanguageItem>
        {
            new LanguageItem("English", "en-US"),
            new LanguageItem("Eesti", "et-EE")
        });

        public sealed class SignCategory
        {
            public bool Editable { get; }
            /// <summary>
            /// Holds one of the identifier constants above, e.g. Road_Markings_Editable gives
            /// "RoadMarking".
            /// </summary>
            public string Identifer { get; }

            public SignCategory(bool editable, string identifer)
            {
                Editable = editable;
                Identifer = identifer;
            }
        }

        public sealed class LanguageItem
        {
            public string Name { get; set; }
            public string Code { get; set; }

            public LanguageItem(string name, string code)
            {
                Name = name;
                Code = code;
            }
        }

        public enum SignCategoryName
        {
            /// <summary>
            /// Each value needs an entry in SignCategories; a value added without one would make a
            /// lookup by it throw KeyNotFoundException.
            /// </summary>
            Signs, Signs_Editable, Sign_Elements, Sign_Elements_Editable, Sign_Elements_Text, 
            Road_Markings, Road_Markings_Editable, Marker_Posts, Marker_Posts_Editable
        }
    }
}
