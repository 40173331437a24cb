using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Mock translation service that "translates" content by adding a language prefix
    /// Useful for testing the translation framework without needing an actual provider
    /// </summary>
    public class MockTranslationService : ITranslationService
    {
        private static readonly ID SettingsTemplateId = ID.Parse("{04F66E30-F295-418E-85D9-D8B73558F6D5}");
        /// <summary>
        /// Random is not thread-safe, so each thread gets its own instance. Seeding each one from a
        /// fresh GUID's hash keeps threads started at the same moment from producing identical
        /// sequences.
        /// </summary>
        private static readonly ThreadLocal<Random> _random = new ThreadLocal<Random>(() => new Random(Guid.NewGuid().GetHashCode()));
        
        public string Name => "Mock Translator";
        
        /// <summary>
        /// Gets the ID of the settings template for this provider
        /// </summary>
        public ID GetSettingsTemplateId()
        {
            return SettingsTemplateId;
        }
        
        /// <summary>
        /// Mock "translates" fields by adding a language prefix and simulating delay
        /// </summary>
        public async Task<List<TranslatedField>> TranslateFields(
            List<TranslationField> fields, 
            Language targetLanguage, 
            Item contextItem,
            Action<TranslatedField> fieldTranslated,
            Action<TranslationProgress> reportProgress,
            string metadata = null)
        {
            var translations = new List<TranslatedField>();
            
            // For null or empty input, progress jumps straight to 100 and fieldTranslated is never
            // called.
            if (fields == null || fields.Count == 0)
            {
                reportProgress?.Invoke(new TranslationProgress
                {
                    Message = "No fields to translate",
                    Progress = 100
                });
                return translations;
            }
            
            reportProgress?.Invoke(new TranslationProgress
            {
                Message = $"Starting mock translation: 0 / {fields.Count} fields",
                Progress = 0
            });
            
            // Process fields one by one with a simulated delay
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                
                // Simulate API delay between 100-500ms
                int delayMs = _random.Value.Next(100, 500);
                await Task.Delay(delayMs);
                
                // Apply mock translation by adding language prefix
                var translatedField = new TranslatedField
                {
                    FieldId = field.FieldId,
                    ItemId = field.ItemId,
                    FieldValue = AddMockTranslationMarker(field.FieldValue, targetLanguage.Name)
                };
                
                translations.Add(translatedField);
                
                // Invoke callback for this field
                fieldTranslated?.Invoke(translatedField);
                
                // Report progress
                double progressPercent = (double)(i + 1) / fields.Count * 100;
                reportProgress?.Invoke(new TranslationProgress
                {
                    Message = $"Mock translation: {i + 1} / {fields.Count} fields",
                    Progress = progressPercent
                });
                
                // Occasional longer pauses to simulate network variations
                if (_random.Value.Next(0, 5) == 0)
                {
                    await Task.Delay(_random.Value.Next(50, 200));
                }
            }
            
            reportProgress?.Invoke(new TranslationProgress
            {
                Message = $"Mock translation completed: {fields.Count} fields",
                Progress = 100
            });
            
            return translations;
        }
        
        /// <summary>
        /// Adds a mock translation marker to the field value
        /// </summary>
        private string AddMockTranslationMarker(string originalValue, string targetLanguage)
        {
            // Null or empty values come back unchanged, so a marker is never produced on its own.
            if (string.IsNullOrEmpty(originalValue))
                return originalValue;
                
            // For regular text fields, prepend the language code
            return $"[{targetLanguage.ToUpper()}] {originalValue}";
        }
    }
}
