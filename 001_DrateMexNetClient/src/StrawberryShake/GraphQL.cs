#nullable enable
#pragma warning disable 618

namespace StrawberryShake
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("StrawberryShake", "11.0.0")]
    public class Description
    {
        public Description(string id, string? composition, string? descriptionText, string? dosing, string? englishName, string? expiration, string? indicationsForUse, string? interaction, string name, bool needCorrect, string? pharmacologicalAction, string? productForm, string? sideEffect, string? storage, string? warnings)
        {
            Id = id;
            Composition = composition;
            DescriptionText = descriptionText;
            Dosing = dosing;
            EnglishName = englishName;
            Expiration = expiration;
            IndicationsForUse = indicationsForUse;
            Interaction = interaction;
            Name = name;
            NeedCorrect = needCorrect;
            PharmacologicalAction = pharmacologicalAction;
            ProductForm = productForm;
            SideEffect = sideEffect;
            Storage = storage;
            Warnings = warnings;
        }

        public string Id { get; }

        public string? Composition { get; }

        public string? DescriptionText { get; }

        public string? Dosing { get; }

        public string? EnglishName { get; }

        public string? Expiration { get; }

        public string? IndicationsForUse { get; }

        public string? Interaction { get; }

        public string Name { get; }

        public bool NeedCorrect { get; }

        public string? PharmacologicalAction { get; }

        public string? ProductForm { get; }

        public string? SideEffect { get; }

        public string? Storage { get; }

        public string? Warnings { get; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("StrawberryShake", "11.0.0")]
    public class LoadDescription
    {
        public Description? Description { get; set; }
    }
}
