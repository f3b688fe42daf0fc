/*
 * Turns fixed English UI texts from the integration screens into the current UI language just
 * before they are displayed. Localize is the single entry point. It first calls
 * TryLocalizeResource, which resolves exact texts through resource keys, translates multi-line
 * text line by line, and rebuilds parameterised messages from regex captures and resource format
 * strings. Only when that step yields nothing does Localize fall back to the hard-coded French or
 * German methods. Those methods try exact phrases, then the generated regexes, then ordered prefix
 * and substring rewrites. Several steps call Localize again, each time on a single line or a
 * shorter fragment of the input.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelteRex.Helpers;

/// <summary>
/// Localizes stable English integration explanations at the display boundary.
/// </summary>
internal static partial class IntegrationDisplayText
{
    /// <summary>
    /// Returns display text for value in CurrentUICulture. Null becomes an empty string, and text
    /// that neither the resource step nor the language tables recognise comes back unchanged, so
    /// callers can pass every label through here. Example: with UI culture fr-CA the two-letter
    /// name is "fr", so "Paused" yields "En pause". With the invariant culture the name is "iv",
    /// and unmatched text is returned as given.
    /// </summary>
    public static string Localize(string? value)
    {
        // Whitespace-only input is returned as is, not trimmed, so spacing survives; only null is
        // replaced by string.Empty. This guard also means the language tables never receive an
        // empty string, which lets them use string.Empty as their no-match marker.
        if (string.IsNullOrWhiteSpace(value))
            return value ?? string.Empty;

        // The resource step runs before the culture switch and also under English. Texts with
        // resource keys or parameterised patterns are therefore resolved from resources in every
        // language. A true result is final even when it equals the input, as happens for English
        // UI or a regex timeout.
        if (TryLocalizeResource(value, out var resourceLocalized))
            return resourceLocalized;

        // The hard-coded tables are chosen by language only, ignoring region, so fr-FR and fr-CH
        // share one table. Every other language gets the input back unchanged here.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "fr" => LocalizeFrench(value),
            "de" => LocalizeGerman(value),
            _ => value
        };
    }

    /// <summary>
    /// Builds the French display text in a fixed order: exact phrases, then the compressor and
    /// capacity regexes, then prefix, suffix and substring rewrites, then a small final exact
    /// table. The first branch that applies returns, so a text that passes several tests is shaped
    /// only by the earliest one. Moving a branch changes results for overlapping texts. Numbers and
    /// names embedded in the text are copied through as written.
    /// </summary>
    private static string LocalizeFrench(string value)
    {
        // Exact, case-sensitive whole-string matches. Texts listed in DisplayResourceKeys are
        // answered by the resource step before this method is called, so this table decides only
        // texts outside that dictionary. Unmatched input yields string.Empty. That works as a
        // marker because no entry here maps to an empty string.
        var localized = value switch
        {
            "Plant Overview" => "Vue d’ensemble de l’installation",
            "Complete compiled plant program." => "Programme complet compilé de l’installation.",
            "Water System" => "Système d’eau",
            "Water-loop response and confirmation logic." => "Réponse de la boucle d’eau et logique de confirmation.",
            "Water Loop" => "Boucle d’eau",
            "Capacity sum, flow selection, and leaving-water response." => "Somme des capacités, sélection du débit et réponse de l’eau en sortie.",
            "Water Confirmation" => "Confirmation d’eau",
            "Digital switch, analog flow, or combined proof; pump command is optional." => "Preuve par contact numérique, débit analogique ou combinaison ; la commande de pompe est facultative.",
            "Aggregate Confirmations" => "Confirmations d’agrégats",
            "Circuits" => "Circuits",
            "Protocol Adapters" => "Adaptateurs de protocole",
            "Optional raw Modbus decoding and encoding adapters." => "Adaptateurs facultatifs de décodage et d’encodage Modbus brut.",
            "Waiting for runtime" => "En attente de l’exécution",
            "Waiting for the first versioned register image." => "En attente de la première image versionnée des registres.",
            "Waiting for the first versioned demand, state, and entering-water register images." => "En attente des premières images versionnées de demande, d’état et d’eau à l’entrée.",
            "Waiting for versioned compressor and I/O register images." => "En attente des images versionnées des registres de compresseur et d’E/S.",
            "Named entering-water input decoded from the versioned I/O image." => "Entrée nommée d’eau à l’entrée décodée depuis l’image E/S versionnée.",
            "Sum of each online compressor's independently rated cooling contribution." => "Somme de la contribution frigorifique nominale indépendante de chaque compresseur en ligne.",
            "Dynamic response and limit result written by plan phase4-fixed." => "Réponse dynamique et résultat de limite écrits par le plan phase4-fixed.",
            "Good" => "Bon",
            "Disabled" => "Désactivé",
            "Draft" => "Brouillon",
            "Active" => "Actif",
            "Output" => "Sortie",
            "System Point" => "Point système",
            "Deactivated" => "Désactivé",
            "Running" => "En cours",
            "Paused" => "En pause",
            "Stopping" => "Arrêt en cours",
            "Completed" => "Terminé",
            "Aborted" => "Interrompu",
            "Failed" => "Échec",
            "Not run" => "Non exécuté",
            "Waiting" => "En attente",
            "Ready" => "Prêt",
            "Temperature" => "Température",
            "Entering — · Leaving —" => "Entrée — · Sortie —",
            "Evaporator flow —" => "Débit évaporateur —",
            "Plant test plan passed preflight validation." => "Le plan de test a réussi la validation préalable.",
            "Correct the reported plan errors before starting." => "Corrigez les erreurs de plan signalées avant de démarrer.",
            "Information" => "Information",
            "Warning" => "Avertissement",
            "Error" => "Erreur",
            "Fail" => "Échec",
            "Watch" => "Surveillance",
            "Pass" => "Réussite",
            "Step" => "Palier",
            "Ramp" => "Rampe",
            "Startup and proof" => "Démarrage et preuve",
            "Low-load ramp" => "Rampe à faible charge",
            "Medium-load hold" => "Maintien à charge moyenne",
            "Design-load hold" => "Maintien à charge nominale",
            "Unload and recovery" => "Décharge et récupération",
            "Shutdown" => "Arrêt",
            "Chiller ready within 210 seconds" => "Groupe prêt en moins de 210 secondes",
            "Leaving water within +/-0.56 C" => "Eau de sortie dans la plage +/-0,56 °C",
            "Evaporator delta-T follows applied load" => "Le delta-T évaporateur suit la charge appliquée",
            "Evaporator flow remains near design" => "Le débit évaporateur reste proche de la valeur nominale",
            "Condenser delta-T follows heat rejection" => "Le delta-T condenseur suit le rejet thermique",
            "Refrigerant level remains in operating band" => "Le niveau de réfrigérant reste dans la plage de fonctionnement",
            "No active alarm or fault" => "Aucune alarme ni panne active",
            "No stale critical point" => "Aucun point critique périmé",
            "No output ownership conflict" => "Aucun conflit de propriété de sortie",
            "No failed deterministic cycle" => "Aucun cycle déterministe en échec",
            "Create or open a .quavodor project." => "Créez ou ouvrez un projet .quavodor.",
            "Not saved" => "Non enregistré",
            "EDIT MODE · draft changes do not affect the running system" => "MODE MODIFICATION · les brouillons n’affectent pas le système en cours",
            "RUN MODE · external control and the active compiled plan are live" => "MODE EXÉCUTION · le contrôle externe et le plan compilé actif sont en service",
            "Executed continuous graph cycle" => "Cycle continu du graphe exécuté",
            "One to eight independently rated compressor contributions and the common TI-2 response." => "Contributions nominales indépendantes de un à huit compresseurs et réponse TI-2 commune.",
            "TI-1 Entering Water" => "TI-1 Eau à l’entrée",
            "Total Cooling" => "Puissance frigorifique totale",
            "Water Loop Target" => "Cible de la boucle d’eau",
            "TI-2 Leaving Water" => "TI-2 Eau à la sortie",
            "Active runtime paths are shown in purple." => "Les chemins d’exécution actifs sont affichés en violet.",
            "Select an output or graph element to trace its inputs." => "Sélectionnez une sortie ou un élément du graphe pour retracer ses entrées.",
            "Select an element" => "Sélectionner un élément",
            "Device, point, block, or link" => "Appareil, point, bloc ou liaison",
            "Select a visual element to inspect its named engineering role." => "Sélectionnez un élément visuel pour examiner son rôle d’ingénierie nommé.",
            "Named signal link" => "Liaison de signal nommée",
            "Active path" => "Chemin actif",
            "Inactive path" => "Chemin inactif",
            "INPUT" => "ENTRÉE",
            "OUTPUT" => "SORTIE",
            "SETTING" => "RÉGLAGE",
            "TIMER" => "TEMPORISATION",
            "FUNCTION" => "FONCTION",
            "EQUIPMENT" => "ÉQUIPEMENT",
            "Arithmetic" => "Arithmétique",
            "Selection" => "Sélection",
            "Limits" => "Limites",
            "Logic" => "Logique",
            "Timing" => "Temporisation",
            "Dynamics" => "Dynamique",
            "State" => "État",
            "Hvac" => "CVC",
            "Reliability" => "Fiabilité",
            "Advanced" => "Avancé",
            "Add as many as eight compressor cooling contributions." => "Additionnez jusqu’à huit contributions frigorifiques de compresseurs.",
            "Select occupied or unoccupied setpoint." => "Sélectionnez la consigne d’occupation ou d’inoccupation.",
            "Choose the colder leaving-water target." => "Choisissez la consigne d’eau à la sortie la plus froide.",
            "Require pump command and permissive." => "Exigez la commande de pompe et l’autorisation.",
            "Delay pump enable until flow is proven." => "Retardez l’activation de la pompe jusqu’à la confirmation du débit.",
            "Ramp a compressor demand command." => "Appliquez une rampe à la commande de demande d’un compresseur.",
            "Latch a shutdown alarm." => "Mémorisez une alarme d’arrêt.",
            "Calculate each compressor's cooling contribution." => "Calculez la contribution frigorifique de chaque compresseur.",
            "Fall back from a failed leaving-water sensor." => "Basculez sur une valeur de secours si le capteur d’eau à la sortie tombe en panne.",
            "Calculate a custom reset schedule from named inputs." => "Calculez une loi de réinitialisation personnalisée à partir d’entrées nommées.",
            "Calculate supply-to-return temperature difference." => "Calculez l’écart de température entre le départ et le retour.",
            "Choose the first available sensor." => "Choisissez le premier capteur disponible.",
            "Limit a valve command to its safe range." => "Limitez la commande de vanne à sa plage sûre.",
            "Debounce a flow switch." => "Filtrez les rebonds d’un contact de débit.",
            "Model a temperature sensor response." => "Modélisez la réponse d’un capteur de température.",
            "Break a controlled feedback loop." => "Interrompez une boucle de rétroaction contrôlée.",
            "Sum enabled compressor capacity." => "Additionnez la capacité des compresseurs activés.",
            "All categories" => "Toutes les catégories",
            "All qualities" => "Toutes les qualités",
            "All sources" => "Toutes les sources",
            "Engineering" => "Ingénierie",
            "Metric" => "Métrique",
            "Imperial" => "Impérial",
            "None" => "Aucune",
            "Even" => "Paire",
            "Odd" => "Impaire",
            "One" => "Un",
            "Two" => "Deux",
            "Not installed" => "Non installé",
            "Not used" => "Non utilisé",
            "Heat exchanger" => "Échangeur thermique",
            "Digital switch" => "Contact numérique",
            "Analog flow" => "Débit analogique",
            "DI + AI combined" => "DI + AI combinées",
            "No Water Confirmation signals are generated." => "Aucun signal de confirmation d’eau n’est généré.",
            "Complete chiller plant design-load test" => "Essai complet de l’installation à la charge nominale",
            "Common Water Loop" => "Boucle d’eau commune",
            "Entering water" => "Eau à l’entrée",
            "Entering Water" => "Eau à l’entrée",
            "TI-2 output" => "Sortie TI-2",
            "Leaving-water target" => "Consigne d’eau à la sortie",
            "Leaving-water response" => "Réponse de l’eau à la sortie",
            "Circuit capacity" => "Capacité du circuit",
            "Total cooling" => "Puissance frigorifique totale",
            "Process" => "Processus",
            "Command" => "Commande",
            "Target" => "Consigne",
            "Response" => "Réponse",
            "Proof" => "Preuve",
            "Limit" => "Limite",
            "ON" => "MARCHE",
            "OFF" => "ARRÊT",
            "No supervisory override is active." => "Aucune dérogation de supervision n’est active.",
            "SelectedModel" => "Modèle sélectionné",
            "Chiller enable, isolation valve, evaporator pump proof, cooling, measured flow, TI-2 response, and refrigerant level." => "Autorisation du groupe, vanne d’isolement, preuve de pompe évaporateur, refroidissement, débit mesuré, réponse TI-2 et niveau de réfrigérant.",
            "Memory only — immutable plan; Apply / Activate installs it into the deterministic runtime." => "En mémoire uniquement — plan immuable ; Appliquer / Activer l’installe dans l’exécution déterministe.",
            "Connections are stopped; the active plan is retained" => "Les connexions sont arrêtées ; le plan actif est conservé",
            "Stopped" => "Arrêté",
            "Offline" => "Hors ligne",
            "Online" => "En ligne",
            "Stale" => "Périmé",
            "Waiting For Inputs" => "En attente des entrées",
            "All connections and devices" => "Toutes les connexions et tous les appareils",
            "Compressor network" => "Réseau des compresseurs",
            "Water-loop I/O network" => "Réseau E/S de la boucle d’eau",
            "I/O Module" => "Module E/S",
            "Water loop" => "Boucle d’eau",
            "Demand" => "Demande",
            "Actual Speed" => "Vitesse réelle",
            "STV Position" => "Position STV",
            "Actual Power" => "Puissance réelle",
            "Discharge Pressure" => "Pression de refoulement",
            "Suction Pressure" => "Pression d’aspiration",
            "Suction Superheat" => "Surchauffe d’aspiration",
            "Discharge Superheat" => "Surchauffe de refoulement",
            "Entering Water Temperature" => "Température d’eau à l’entrée",
            "Leaving Water Temperature" => "Température d’eau à la sortie",
            "Modbus server is stopped." => "Le serveur Modbus est arrêté.",
            "Enable request" => "Demande d’activation",
            "Pump enable" => "Activation de pompe",
            "Water proof" => "Preuve d’eau",
            "Confirmed water flow" => "Débit d’eau confirmé",
            "Water ready" => "Eau prête",
            "Refrigerant mass flow" => "Débit massique de réfrigérant",
            "Stepper command" => "Commande du moteur pas à pas",
            "Actual stepper position" => "Position réelle du moteur pas à pas",
            "Solenoid command" => "Commande du solénoïde",
            "Interstage pressure" => "Pression intermédiaire",
            "Interstage temperature" => "Température intermédiaire",
            "Superheat setpoint" => "Consigne de surchauffe",
            "Calculated superheat" => "Surchauffe calculée",
            "Expected ranges are portable project settings." => "Les plages attendues sont des paramètres du projet portable.",
            _ => string.Empty
        };
        // A non-empty result can only come from a table entry, because Localize never passes empty
        // text to this method.
        if (localized.Length > 0)
            return localized;

        // Whole-string match such as "Compressor 3 Demand", rebuilt in French word order as
        // "Demande du compresseur 3". The digits are copied rather than reparsed, so "Compressor
        // 03 Demand" keeps "03".
        var demand = CompressorDemandRegex().Match(value);
        if (demand.Success)
            return $"Demande du compresseur {demand.Groups[1].Value}";

        // Same shape for the system-state label: "Compressor 2 System State" becomes "État système
        // du compresseur 2". The equipment regex below cannot match this form, because it needs a
        // " · " separator right after the number.
        var state = CompressorStateRegex().Match(value);
        if (state.Success)
            return $"État système du compresseur {state.Groups[1].Value}";

        // Matches "Compressor N · anything". Only the word Compressor is translated and the text
        // after the separator is kept verbatim, so "Compressor 2 · Actual Speed" becomes
        // "Compresseur 2 · Actual Speed". A text of the form "Compressor N · Circuit M" may
        // already have been turned into resource text by the pattern step in TryLocalizeResource.
        var compressorEquipment = CompressorEquipmentRegex().Match(value);
        if (compressorEquipment.Success)
            return $"Compresseur {compressorEquipment.Groups[1].Value} · {compressorEquipment.Groups[2].Value}";

        // Checked before the circuit-less form, because that broader regex would also match these
        // texts. "Cooling Contribution · C1 Compressor 2" gives "Contribution frigorifique · C1
        // Compressor 2": the circuit number is prefixed with C again and the remainder is copied.
        var contribution = CoolingContributionRegex().Match(value);
        if (contribution.Success)
            return $"Contribution frigorifique · C{contribution.Groups[1].Value} {contribution.Groups[2].Value}";

        // Catch-all for any remaining "Cooling Contribution · " text. The whole tail after the
        // separator is kept untranslated.
        var contributionWithoutCircuit = CoolingContributionWithoutCircuitRegex().Match(value);
        if (contributionWithoutCircuit.Success)
            return $"Contribution frigorifique · {contributionWithoutCircuit.Groups[1].Value}";

        // Rebuilds "Plant Capacity SUM · 2 Circuit(s)" as "Capacité de l’installation SOMME · 2
        // circuit(s)". The count must be digits only; otherwise the text falls through to the
        // later rewrites.
        var plant = PlantCapacityRegex().Match(value);
        if (plant.Success)
            return $"Capacité de l’installation SOMME · {plant.Groups[1].Value} circuit(s)";

        // Only the counted form reaches here, because the bare "Common Water Loop" was handled by
        // the exact table. Example: "Common Water Loop · 4 compressors" becomes "Boucle d’eau
        // commune · 4 compresseurs".
        var water = CommonWaterRegex().Match(value);
        if (water.Success)
            return $"Boucle d’eau commune · {water.Groups[1].Value} compresseurs";

        // From here on, each branch tests a fixed English prefix with ordinal comparison and
        // rewrites only the named phrases. The values and units that follow stay as they are, so
        // "Water Flow · 12.5 kg/s" becomes "Débit d’eau · 12.5 kg/s" with the decimal point
        // unchanged. Replace acts on every occurrence in the text, not only on the prefix.
        if (value.StartsWith("Water Flow · ", StringComparison.Ordinal))
            return value.Replace("Water Flow", "Débit d’eau", StringComparison.Ordinal);
        if (value.StartsWith("Minimum TI-2 · ", StringComparison.Ordinal))
            return value.Replace("Minimum TI-2", "TI-2 minimum", StringComparison.Ordinal);
        if (value.StartsWith("Maximum TI-2 · ", StringComparison.Ordinal))
            return value.Replace("Maximum TI-2", "TI-2 maximum", StringComparison.Ordinal);
        if (value.StartsWith("Response Time · ", StringComparison.Ordinal))
            return value.Replace("Response Time", "Temps de réponse", StringComparison.Ordinal);
        // Circuit titles are returned unchanged because the French word is the same. Returning
        // here also keeps them away from the later " / " and " → " rewrites, which would translate
        // words inside them.
        if (value.StartsWith("Circuit ", StringComparison.Ordinal))
            return value;
        // Any text starting with "Highlighted " is replaced by one fixed sentence, so whatever
        // detail followed the prefix is dropped from the display.
        if (value.StartsWith("Highlighted ", StringComparison.Ordinal))
            return "Chemin de dépendance mis en évidence.";
        // Runs after the exact entry "Entering — · Leaving —", so only texts with real readings
        // arrive here. Example: "Entering 12.2 C · Leaving 6.7 C" becomes "Entrée 12.2 C · Sortie
        // 6.7 C". The ambient replacement is case-sensitive and touches only lower-case "ambient".
        if (value.StartsWith("Entering ", StringComparison.Ordinal))
            return value
                .Replace("Entering", "Entrée", StringComparison.Ordinal)
                .Replace("Leaving", "Sortie", StringComparison.Ordinal)
                .Replace("ambient", "ambiante", StringComparison.Ordinal);
        // Same approach for the evaporator flow line; the placeholder "Evaporator flow —" was
        // already handled by the exact table. The later replacements substitute the status words
        // design fallback, refrigerant and not mapped wherever they appear in the line.
        if (value.StartsWith("Evaporator flow ", StringComparison.Ordinal))
            return value
                .Replace("Evaporator flow", "Débit évaporateur", StringComparison.Ordinal)
                .Replace("design fallback", "repli sur le débit nominal", StringComparison.Ordinal)
                .Replace("refrigerant", "réfrigérant", StringComparison.Ordinal)
                .Replace("not mapped", "non mappé", StringComparison.Ordinal);
        // For entering-water lines only the word "target" is translated; the EWT abbreviation and
        // any numbers stay as given.
        if (value.StartsWith("EWT ", StringComparison.Ordinal))
            return value.Replace("target", "consigne", StringComparison.Ordinal);
        // Both words are replaced everywhere in the text, so "Active plan P revision 4" becomes
        // "Plan actif P révision 4".
        if (value.StartsWith("Active plan ", StringComparison.Ordinal))
            return value.Replace("Active plan", "Plan actif", StringComparison.Ordinal).Replace("revision", "révision", StringComparison.Ordinal);
        // Handles the "from plan" wording. Texts of the form "Activated revision X as plan Y." are
        // turned into resource text earlier, whenever the pattern step finds a non-empty format
        // for them.
        if (value.StartsWith("Activated revision ", StringComparison.Ordinal))
            return value.Replace("Activated revision", "Révision activée", StringComparison.Ordinal).Replace("from plan", "depuis le plan", StringComparison.Ordinal);
        // The exact sentence naming plan phase4-fixed is in the table above. This prefix branch
        // translates the same sentence for any other plan name and keeps the name.
        if (value.StartsWith("Dynamic response and limit result written by plan ", StringComparison.Ordinal))
            return value.Replace("Dynamic response and limit result written by plan", "Réponse dynamique et résultat de limite écrits par le plan", StringComparison.Ordinal);
        // Relabels the field names of a live-value text, and the plan-written sentence, wherever
        // they occur in the text. The values between the labels are kept.
        if (value.StartsWith("Live value:", StringComparison.Ordinal) || value.Contains("\n\nLive value:", StringComparison.Ordinal))
            return value
                .Replace("Live value:", "Valeur active :", StringComparison.Ordinal)
                .Replace("Runtime:", "Exécution :", StringComparison.Ordinal)
                .Replace("Plan comment:", "Commentaire du plan :", StringComparison.Ordinal)
                .Replace("Dynamic response and limit result written by plan", "Réponse dynamique et résultat de limite écrits par le plan", StringComparison.Ordinal);
        // Translates the readiness summary piece by piece. The numbers between the phrases are
        // kept, and the order of the parts stays as in the English text.
        if (value.StartsWith("Ready · evaporator design ", StringComparison.Ordinal))
            return value
                .Replace("Ready · evaporator design", "Prêt · conception évaporateur", StringComparison.Ordinal)
                .Replace("difference", "d’écart", StringComparison.Ordinal)
                .Replace("condenser rejection", "rejet condenseur", StringComparison.Ordinal);
        // Any text with this prefix is replaced by one fixed French sentence that restates the 60
        // s valve and 120 s flow-proof timings. The rest of the input is not used.
        if (value.StartsWith("Allows the 60 s valve", StringComparison.Ordinal))
            return "Permet la séquence de vanne de 60 s, la preuve de débit de 120 s et la réponse du contrôleur.";
        if (value.StartsWith("Flash tank ", StringComparison.Ordinal))
            return value.Replace("Flash tank", "Réservoir flash", StringComparison.Ordinal);
        // Unlike the branches around it, this is a suffix test. Any text ending in " connection
        // boundary" keeps its leading name, and only the suffix phrase is translated.
        if (value.EndsWith(" connection boundary", StringComparison.Ordinal))
            return value.Replace("connection boundary", "limite de connexion", StringComparison.Ordinal);
        // Translates the reconciliation sentence and the word difference; the figures in between
        // stay as written.
        if (value.StartsWith("Evaporator design points reconcile to ", StringComparison.Ordinal))
            return value.Replace("Evaporator design points reconcile to", "Les points de conception de l’évaporateur correspondent à", StringComparison.Ordinal).Replace("difference", "d’écart", StringComparison.Ordinal);
        // A contains-test, so the lane count may appear anywhere in the text. The waiting clause
        // is translated only if it is present.
        if (value.Contains(" configured lane(s)", StringComparison.Ordinal))
            return value.Replace("configured lane(s)", "voies configurées", StringComparison.Ordinal).Replace("waiting for an active integration cycle", "en attente d’un cycle d’intégration actif", StringComparison.Ordinal);
        // Requires both the Loaded prefix and the Live System phrase, which leaves other "Loaded
        // ..." messages to the branches below. Example: "Loaded 4 compressor(s) from Live System."
        // becomes "Chargé 4 compresseur(s) depuis le système actif."
        if (value.StartsWith("Loaded ", StringComparison.Ordinal) && value.Contains("compressor(s) from Live System", StringComparison.Ordinal))
            return value.Replace("Loaded", "Chargé", StringComparison.Ordinal).Replace("compressor(s) from Live System", "compresseur(s) depuis le système actif", StringComparison.Ordinal).Replace("Assign each compressor to one of", "Affectez chaque compresseur à l’un des", StringComparison.Ordinal).Replace("circuit(s)", "circuit(s)", StringComparison.Ordinal);
        // The compile report has its own resource pattern in DisplayMessagePatterns. This branch
        // shapes the same text when that step produced nothing: it keeps the revision, slot count
        // and plan name and turns " into " into " avec ".
        if (value.StartsWith("Compiled revision ", StringComparison.Ordinal))
            return value.Replace("Compiled revision", "Révision compilée", StringComparison.Ordinal).Replace(" into ", " avec ", StringComparison.Ordinal).Replace("indexed signal slots as plan", "emplacements de signal indexés comme plan", StringComparison.Ordinal).Replace("activation is still required", "l’activation reste requise", StringComparison.Ordinal);
        // Checked after the Live System branch, which also accepts texts starting with "Loaded ".
        // Texts starting "Loaded and compiled " that lack that phrase arrive here.
        if (value.StartsWith("Loaded and compiled ", StringComparison.Ordinal))
            return value.Replace("Loaded and compiled", "Chargé et compilé", StringComparison.Ordinal).Replace("as a pending project", "comme projet en attente", StringComparison.Ordinal).Replace("Select Apply / Activate to replace the active runtime", "Sélectionnez Appliquer / Activer pour remplacer l’exécution active", StringComparison.Ordinal);
        // Both the prefix and the word skipped are required, so a plain "Executed ..." text
        // without a skip count passes on to later branches.
        if (value.StartsWith("Executed ", StringComparison.Ordinal) && value.Contains("skipped", StringComparison.Ordinal))
            return value.Replace("Executed", "Exécuté", StringComparison.Ordinal).Replace("skipped", "ignoré", StringComparison.Ordinal);
        // Matches cycle-timing summaries that contain " cycles · p95 ". Only the word overruns
        // changes; the counts and percentile figures stay.
        if (value.Contains(" cycles · p95 ", StringComparison.Ordinal))
            return value.Replace("cycles", "cycles", StringComparison.Ordinal).Replace("overruns", "dépassements", StringComparison.Ordinal);
        // Any text starting "Plan " that contains the word revision gets only that word
        // translated, so "Plan P revision 4" becomes "Plan P révision 4".
        if (value.StartsWith("Plan ", StringComparison.Ordinal) && value.Contains("revision", StringComparison.Ordinal))
            return value.Replace("revision", "révision", StringComparison.Ordinal);

        // Covers heat-exchanger titles with either a middle-dot or a hyphen separator, so "C1 Heat
        // Exchanger - Circuit 2" becomes "C1 Échangeur thermique - Circuit 2". The middle-dot form
        // also has a resource pattern, so it arrives here only when that step produced nothing.
        // Titles starting "Circuit " were already returned above.
        if (value.StartsWith("C", StringComparison.Ordinal) &&
            (value.Contains(" Heat Exchanger · Circuit ", StringComparison.Ordinal) ||
             value.Contains(" Heat Exchanger - Circuit ", StringComparison.Ordinal)))
            return value.Replace("Heat Exchanger", "Échangeur thermique", StringComparison.Ordinal).Replace("Circuit", "Circuit", StringComparison.Ordinal);
        // The whole remainder after "Compressor " must parse as an integer under the current
        // culture. The number is then reformatted, so "Compressor 07" shows as "Compresseur 7".
        // "Compressor 2A" fails to parse and continues to the branches below.
        if (value.StartsWith("Compressor ", StringComparison.Ordinal) &&
            int.TryParse(value.AsSpan("Compressor ".Length), out var compressorNumber))
            return $"Compresseur {compressorNumber}";
        // Only the " · Unit " label is translated, keeping the unit number and whatever comes
        // before it.
        if (value.Contains(" · Unit ", StringComparison.Ordinal))
            return value.Replace(" · Unit ", " · Unité ", StringComparison.Ordinal);
        // Path-like texts containing " / " have a fixed list of signal names replaced in sequence,
        // so "Compressor 1 / Actual Speed" becomes "Compresseur 1 / Vitesse réelle". Names not in
        // the list stay in English.
        if (value.Contains(" / ", StringComparison.Ordinal))
            return value
                .Replace("Compressor", "Compresseur", StringComparison.Ordinal)
                .Replace("Actual Speed", "Vitesse réelle", StringComparison.Ordinal)
                .Replace("Demand Feedback", "Retour de demande", StringComparison.Ordinal)
                .Replace("Desired Speed Reference", "Référence de vitesse souhaitée", StringComparison.Ordinal)
                .Replace("System State", "État système", StringComparison.Ordinal)
                .Replace("Access Level", "Niveau d’accès", StringComparison.Ordinal)
                .Replace("Actual Current", "Courant réel", StringComparison.Ordinal)
                .Replace("Actual Power", "Puissance réelle", StringComparison.Ordinal)
                .Replace("Discharge Pressure", "Pression de refoulement", StringComparison.Ordinal);
        // Arrow texts describing a signal link are rewritten term by term. Longer phrases go first
        // because the later short words are substrings of them: if "Flow" ran before "Water Flow",
        // the result would read "Water Débit" and the longer entry would no longer match. The
        // leading space in " Demand" stops a text that starts with Demand from changing.
        if (value.Contains(" → ", StringComparison.Ordinal))
            return value
                .Replace("Compressor", "Compresseur", StringComparison.Ordinal)
                .Replace(" Demand", " Demande", StringComparison.Ordinal)
                .Replace("System State", "État système", StringComparison.Ordinal)
                .Replace("Cooling Contribution", "Contribution frigorifique", StringComparison.Ordinal)
                .Replace("Entering Water Temperature", "Température d’eau à l’entrée", StringComparison.Ordinal)
                .Replace("Water Flow", "Débit d’eau", StringComparison.Ordinal)
                .Replace("Water Loop", "Boucle d’eau", StringComparison.Ordinal)
                .Replace("Response Time", "Temps de réponse", StringComparison.Ordinal)
                .Replace("Value", "Valeur", StringComparison.Ordinal)
                .Replace("Cooling", "Refroidissement", StringComparison.Ordinal)
                .Replace("Flow", "Débit", StringComparison.Ordinal);

        // Last exact-match table, for a few composite labels; it is checked only after every
        // rewrite above has declined. Any other text is returned in English.
        return value switch
        {
            "TI-1 Entering Water Temperature" => "TI-1 Température d’eau à l’entrée",
            "Water Loop · Design Water Flow" => "Boucle d’eau · Débit d’eau nominal",
            "LIMIT · TI-2" => "LIMITE · TI-2",
            "DYNAMIC · TI-2 Sensor" => "DYNAMIQUE · Capteur TI-2",
            "TI-2 Leaving Water Temperature" => "TI-2 Température d’eau à la sortie",
            _ => value
        };
    }

    /// <summary>
    /// German counterpart of LocalizeFrench, with the same tests in the same order, so a text
    /// reaches the same branch in both languages. Only the output wording differs. In places the
    /// German rewrites reorder words or add words to fit German grammar.
    /// </summary>
    private static string LocalizeGerman(string value)
    {
        // Exact-match German table. As on the French path, entries that share their English text
        // with DisplayResourceKeys are resolved from resources first. A miss gives string.Empty,
        // which is tested next.
        var localized = value switch
        {
            "Plant Overview" => "Anlagenübersicht",
            "Complete compiled plant program." => "Vollständiges kompiliertes Anlagenprogramm.",
            "Water System" => "Wassersystem",
            "Water-loop response and confirmation logic." => "Wasserkreisreaktion und Bestätigungslogik.",
            "Water Loop" => "Wasserkreis",
            "Capacity sum, flow selection, and leaving-water response." => "Kapazitätssumme, Durchflussauswahl und Austrittswasserreaktion.",
            "Water Confirmation" => "Wasserbestätigung",
            "Digital switch, analog flow, or combined proof; pump command is optional." => "Nachweis per Digitalschalter, Analogdurchfluss oder kombiniert; Pumpenbefehl ist optional.",
            "Aggregate Confirmations" => "Aggregatbestätigungen",
            "Circuits" => "Kältekreise",
            "Protocol Adapters" => "Protokolladapter",
            "Optional raw Modbus decoding and encoding adapters." => "Optionale Adapter zum Dekodieren und Kodieren roher Modbus-Daten.",
            "Waiting for runtime" => "Warten auf Laufzeit",
            "Waiting for the first versioned register image." => "Warten auf das erste versionierte Registerabbild.",
            "Waiting for the first versioned demand, state, and entering-water register images." => "Warten auf die ersten versionierten Abbilder für Bedarf, Zustand und Eintrittswasser.",
            "Waiting for versioned compressor and I/O register images." => "Warten auf versionierte Registerabbilder für Verdichter und E/A.",
            "Named entering-water input decoded from the versioned I/O image." => "Benannter Eintrittswassereingang aus dem versionierten E/A-Abbild dekodiert.",
            "Sum of each online compressor's independently rated cooling contribution." => "Summe der unabhängig bemessenen Kühlleistung jedes online befindlichen Verdichters.",
            "Dynamic response and limit result written by plan phase4-fixed." => "Dynamische Reaktion und Grenzwert vom Plan phase4-fixed geschrieben.",
            "Good" => "Gut",
            "Disabled" => "Deaktiviert",
            "Draft" => "Entwurf",
            "Active" => "Aktiv",
            "Output" => "Ausgang",
            "System Point" => "Systempunkt",
            "Deactivated" => "Deaktiviert",
            "Running" => "Läuft",
            "Paused" => "Pausiert",
            "Stopping" => "Wird gestoppt",
            "Completed" => "Abgeschlossen",
            "Aborted" => "Abgebrochen",
            "Failed" => "Fehlgeschlagen",
            "Not run" => "Nicht ausgeführt",
            "Waiting" => "Warten",
            "Ready" => "Bereit",
            "Temperature" => "Temperatur",
            "Entering — · Leaving —" => "Eintritt — · Austritt —",
            "Evaporator flow —" => "Verdampferdurchfluss —",
            "Plant test plan passed preflight validation." => "Anlagentestplan hat die Vorabprüfung bestanden.",
            "Correct the reported plan errors before starting." => "Die gemeldeten Planfehler vor dem Start korrigieren.",
            "Information" => "Information",
            "Warning" => "Warnung",
            "Error" => "Fehler",
            "Fail" => "Fehler",
            "Watch" => "Beobachten",
            "Pass" => "Bestanden",
            "Step" => "Sprung",
            "Ramp" => "Rampe",
            "Startup and proof" => "Start und Nachweis",
            "Low-load ramp" => "Teillast-Rampe",
            "Medium-load hold" => "Mittellast halten",
            "Design-load hold" => "Auslegungslast halten",
            "Unload and recovery" => "Entlasten und Erholen",
            "Shutdown" => "Abschalten",
            "Chiller ready within 210 seconds" => "Kältemaschine innerhalb von 210 Sekunden bereit",
            "Leaving water within +/-0.56 C" => "Austrittswasser innerhalb +/-0,56 °C",
            "Evaporator delta-T follows applied load" => "Verdampfer-Delta-T folgt der angelegten Last",
            "Evaporator flow remains near design" => "Verdampferdurchfluss bleibt nahe der Auslegung",
            "Condenser delta-T follows heat rejection" => "Verflüssiger-Delta-T folgt der Wärmeabgabe",
            "Refrigerant level remains in operating band" => "Kältemittelstand bleibt im Betriebsbereich",
            "No active alarm or fault" => "Kein aktiver Alarm oder Fehler",
            "No stale critical point" => "Kein veralteter kritischer Punkt",
            "No output ownership conflict" => "Kein Konflikt der Ausgangseigentümerschaft",
            "No failed deterministic cycle" => "Kein fehlgeschlagener deterministischer Zyklus",
            "Create or open a .quavodor project." => "Ein .quavodor-Projekt erstellen oder öffnen.",
            "Not saved" => "Nicht gespeichert",
            "EDIT MODE · draft changes do not affect the running system" => "BEARBEITUNGSMODUS · Entwurfsänderungen beeinflussen das laufende System nicht",
            "RUN MODE · external control and the active compiled plan are live" => "LAUFMODUS · externe Steuerung und aktiver kompilierter Plan sind in Betrieb",
            "Executed continuous graph cycle" => "Kontinuierlichen Graphzyklus ausgeführt",
            "One to eight independently rated compressor contributions and the common TI-2 response." => "Unabhängig bemessene Beiträge von einem bis acht Verdichtern und gemeinsame TI-2-Reaktion.",
            "TI-1 Entering Water" => "TI-1 Eintrittswasser",
            "Total Cooling" => "Gesamtkühlleistung",
            "Water Loop Target" => "Wasserkreis-Sollwert",
            "TI-2 Leaving Water" => "TI-2 Austrittswasser",
            "Active runtime paths are shown in purple." => "Aktive Laufzeitpfade werden violett dargestellt.",
            "Select an output or graph element to trace its inputs." => "Einen Ausgang oder ein Graphelement auswählen, um seine Eingänge zu verfolgen.",
            "Select an element" => "Element auswählen",
            "Device, point, block, or link" => "Gerät, Punkt, Block oder Verbindung",
            "Select a visual element to inspect its named engineering role." => "Ein visuelles Element auswählen, um seine benannte Engineering-Rolle zu prüfen.",
            "Named signal link" => "Benannte Signalverbindung",
            "Active path" => "Aktiver Pfad",
            "Inactive path" => "Inaktiver Pfad",
            "INPUT" => "EINGANG",
            "OUTPUT" => "AUSGANG",
            "SETTING" => "EINSTELLUNG",
            "TIMER" => "ZEITGEBER",
            "FUNCTION" => "FUNKTION",
            "EQUIPMENT" => "ANLAGE",
            "Arithmetic" => "Arithmetik",
            "Selection" => "Auswahl",
            "Limits" => "Grenzen",
            "Logic" => "Logik",
            "Timing" => "Zeitverhalten",
            "Dynamics" => "Dynamik",
            "State" => "Zustand",
            "Hvac" => "HLK",
            "Reliability" => "Zuverlässigkeit",
            "Advanced" => "Erweitert",
            "Add as many as eight compressor cooling contributions." => "Bis zu acht Kühlbeiträge von Verdichtern addieren.",
            "Select occupied or unoccupied setpoint." => "Sollwert für Belegung oder Nichtbelegung auswählen.",
            "Choose the colder leaving-water target." => "Den kälteren Austrittswasser-Sollwert auswählen.",
            "Require pump command and permissive." => "Pumpenbefehl und Freigabe voraussetzen.",
            "Delay pump enable until flow is proven." => "Pumpenfreigabe verzögern, bis der Durchfluss nachgewiesen ist.",
            "Ramp a compressor demand command." => "Verdichter-Bedarfsbefehl als Rampe ausgeben.",
            "Latch a shutdown alarm." => "Abschaltalarm speichern.",
            "Calculate each compressor's cooling contribution." => "Kühlbeitrag jedes Verdichters berechnen.",
            "Fall back from a failed leaving-water sensor." => "Bei Ausfall des Austrittswassersensors auf einen Ersatzwert umschalten.",
            "Calculate a custom reset schedule from named inputs." => "Eine benutzerdefinierte Rücksetzkennlinie aus benannten Eingängen berechnen.",
            "Calculate supply-to-return temperature difference." => "Temperaturdifferenz zwischen Vor- und Rücklauf berechnen.",
            "Choose the first available sensor." => "Den ersten verfügbaren Sensor auswählen.",
            "Limit a valve command to its safe range." => "Ventilbefehl auf den sicheren Bereich begrenzen.",
            "Debounce a flow switch." => "Einen Durchflussschalter entprellen.",
            "Model a temperature sensor response." => "Reaktion eines Temperatursensors modellieren.",
            "Break a controlled feedback loop." => "Einen geregelten Rückkopplungskreis unterbrechen.",
            "Sum enabled compressor capacity." => "Kapazität der freigegebenen Verdichter summieren.",
            "All categories" => "Alle Kategorien",
            "All qualities" => "Alle Qualitäten",
            "All sources" => "Alle Quellen",
            "Engineering" => "Engineering",
            "Metric" => "Metrisch",
            "Imperial" => "Imperial",
            "None" => "Keine",
            "Even" => "Gerade",
            "Odd" => "Ungerade",
            "One" => "Eins",
            "Two" => "Zwei",
            "Not installed" => "Nicht installiert",
            "Not used" => "Nicht verwendet",
            "Heat exchanger" => "Wärmetauscher",
            "Digital switch" => "Digitalschalter",
            "Analog flow" => "Analogdurchfluss",
            "DI + AI combined" => "DI + AI kombiniert",
            "No Water Confirmation signals are generated." => "Es werden keine Wasserbestätigungssignale erzeugt.",
            "Complete chiller plant design-load test" => "Vollständiger Kältemaschinen-Auslegungslasttest",
            "Common Water Loop" => "Gemeinsamer Wasserkreis",
            "Entering water" => "Eintrittswasser",
            "Entering Water" => "Eintrittswasser",
            "TI-2 output" => "TI-2-Ausgang",
            "Leaving-water target" => "Austrittswasser-Sollwert",
            "Leaving-water response" => "Austrittswasser-Reaktion",
            "Circuit capacity" => "Kreiskapazität",
            "Total cooling" => "Gesamtkühlleistung",
            "Process" => "Prozess",
            "Command" => "Befehl",
            "Target" => "Sollwert",
            "Response" => "Reaktion",
            "Proof" => "Nachweis",
            "Limit" => "Grenze",
            "ON" => "EIN",
            "OFF" => "AUS",
            "No supervisory override is active." => "Keine übergeordnete Übersteuerung aktiv.",
            "SelectedModel" => "Ausgewähltes Modell",
            "Chiller enable, isolation valve, evaporator pump proof, cooling, measured flow, TI-2 response, and refrigerant level." => "Kältemaschinenfreigabe, Absperrventil, Verdampferpumpennachweis, Kühlung, gemessener Durchfluss, TI-2-Reaktion und Kältemittelstand.",
            "Memory only — immutable plan; Apply / Activate installs it into the deterministic runtime." => "Nur im Speicher — unveränderlicher Plan; Anwenden / Aktivieren installiert ihn in die deterministische Laufzeit.",
            "Connections are stopped; the active plan is retained" => "Verbindungen sind gestoppt; der aktive Plan bleibt erhalten",
            "Stopped" => "Gestoppt",
            "Offline" => "Offline",
            "Online" => "Online",
            "Stale" => "Veraltet",
            "Waiting For Inputs" => "Warten auf Eingänge",
            "All connections and devices" => "Alle Verbindungen und Geräte",
            "Compressor network" => "Verdichternetzwerk",
            "Water-loop I/O network" => "Wasserkreis-E/A-Netzwerk",
            "I/O Module" => "E/A-Modul",
            "Water loop" => "Wasserkreis",
            "Demand" => "Anforderung",
            "Actual Speed" => "Ist-Drehzahl",
            "STV Position" => "STV-Position",
            "Actual Power" => "Ist-Leistung",
            "Discharge Pressure" => "Druckseite",
            "Suction Pressure" => "Saugseite",
            "Suction Superheat" => "Sauggasüberhitzung",
            "Discharge Superheat" => "Druckgasüberhitzung",
            "Entering Water Temperature" => "Eintrittswassertemperatur",
            "Leaving Water Temperature" => "Austrittswassertemperatur",
            "Modbus server is stopped." => "Modbus-Server ist gestoppt.",
            "Enable request" => "Freigabeanforderung",
            "Pump enable" => "Pumpenfreigabe",
            "Water proof" => "Wassernachweis",
            "Confirmed water flow" => "Bestätigter Wasserdurchfluss",
            "Water ready" => "Wasser bereit",
            "Refrigerant mass flow" => "Kältemittel-Massenstrom",
            "Stepper command" => "Schrittmotorbefehl",
            "Actual stepper position" => "Ist-Schrittmotorposition",
            "Solenoid command" => "Magnetventilbefehl",
            "Interstage pressure" => "Zwischenstufendruck",
            "Interstage temperature" => "Zwischenstufentemperatur",
            "Superheat setpoint" => "Überhitzungssollwert",
            "Calculated superheat" => "Berechnete Überhitzung",
            "Expected ranges are portable project settings." => "Erwartete Bereiche sind Einstellungen des portablen Projekts.",
            _ => string.Empty
        };
        if (localized.Length > 0)
            return localized;

        // German puts the noun phrase last: "Compressor 3 Demand" becomes "Verdichter 3 Bedarf".
        var demand = CompressorDemandRegex().Match(value);
        if (demand.Success)
            return $"Verdichter {demand.Groups[1].Value} Bedarf";

        var state = CompressorStateRegex().Match(value);
        if (state.Success)
            return $"Verdichter {state.Groups[1].Value} Systemzustand";

        var compressorEquipment = CompressorEquipmentRegex().Match(value);
        if (compressorEquipment.Success)
            return $"Verdichter {compressorEquipment.Groups[1].Value} · {compressorEquipment.Groups[2].Value}";

        var contribution = CoolingContributionRegex().Match(value);
        if (contribution.Success)
            return $"Kühlbeitrag · C{contribution.Groups[1].Value} {contribution.Groups[2].Value}";

        var contributionWithoutCircuit = CoolingContributionWithoutCircuitRegex().Match(value);
        if (contributionWithoutCircuit.Success)
            return $"Kühlbeitrag · {contributionWithoutCircuit.Groups[1].Value}";

        var plant = PlantCapacityRegex().Match(value);
        // Example: "Plant Capacity SUM · 2 Circuit(s)" becomes "Anlagenkapazität SUMME · 2
        // Kreis(e)".
        if (plant.Success)
            return $"Anlagenkapazität SUMME · {plant.Groups[1].Value} Kreis(e)";

        var water = CommonWaterRegex().Match(value);
        if (water.Success)
            return $"Gemeinsamer Wasserkreis · {water.Groups[1].Value} Verdichter";

        // German prefix rewrites follow, using the same tests as the French branches. For example,
        // "Water Flow · 12.5 kg/s" becomes "Wasserdurchfluss · 12.5 kg/s" with the value
        // untouched.
        if (value.StartsWith("Water Flow · ", StringComparison.Ordinal))
            return value.Replace("Water Flow", "Wasserdurchfluss", StringComparison.Ordinal);
        if (value.StartsWith("Minimum TI-2 · ", StringComparison.Ordinal))
            return value.Replace("Minimum TI-2", "TI-2 Minimum", StringComparison.Ordinal);
        if (value.StartsWith("Maximum TI-2 · ", StringComparison.Ordinal))
            return value.Replace("Maximum TI-2", "TI-2 Maximum", StringComparison.Ordinal);
        if (value.StartsWith("Response Time · ", StringComparison.Ordinal))
            return value.Replace("Response Time", "Reaktionszeit", StringComparison.Ordinal);
        // Unlike the French path, circuit titles are translated here by replacing every "Circuit",
        // so "Circuit 2" shows as "Kreis 2". Returning here still keeps such texts away from the
        // later rewrites.
        if (value.StartsWith("Circuit ", StringComparison.Ordinal))
            return value.Replace("Circuit", "Kreis", StringComparison.Ordinal);
        if (value.StartsWith("Highlighted ", StringComparison.Ordinal))
            return "Abhängigkeitspfad hervorgehoben.";
        if (value.StartsWith("Entering ", StringComparison.Ordinal))
            return value
                .Replace("Entering", "Eintritt", StringComparison.Ordinal)
                .Replace("Leaving", "Austritt", StringComparison.Ordinal)
                .Replace("ambient", "Umgebung", StringComparison.Ordinal);
        // The status-word replacements mirror the French branch and act on the same English words
        // wherever they occur in the line.
        if (value.StartsWith("Evaporator flow ", StringComparison.Ordinal))
            return value
                .Replace("Evaporator flow", "Verdampferdurchfluss", StringComparison.Ordinal)
                .Replace("design fallback", "Auslegungswert verwendet", StringComparison.Ordinal)
                .Replace("refrigerant", "Kältemittel", StringComparison.Ordinal)
                .Replace("not mapped", "nicht zugeordnet", StringComparison.Ordinal);
        if (value.StartsWith("EWT ", StringComparison.Ordinal))
            return value.Replace("target", "Sollwert", StringComparison.Ordinal);
        if (value.StartsWith("Active plan ", StringComparison.Ordinal))
            return value.Replace("Active plan", "Aktiver Plan", StringComparison.Ordinal).Replace("revision", "Revision", StringComparison.Ordinal);
        if (value.StartsWith("Activated revision ", StringComparison.Ordinal))
            return value.Replace("Activated revision", "Revision aktiviert", StringComparison.Ordinal).Replace("from plan", "aus Plan", StringComparison.Ordinal);
        if (value.StartsWith("Dynamic response and limit result written by plan ", StringComparison.Ordinal))
            return value.Replace("Dynamic response and limit result written by plan", "Dynamische Reaktion und Grenzwert geschrieben von Plan", StringComparison.Ordinal);
        if (value.StartsWith("Live value:", StringComparison.Ordinal) || value.Contains("\n\nLive value:", StringComparison.Ordinal))
            return value
                .Replace("Live value:", "Livewert:", StringComparison.Ordinal)
                .Replace("Runtime:", "Laufzeit:", StringComparison.Ordinal)
                .Replace("Plan comment:", "Plankommentar:", StringComparison.Ordinal)
                .Replace("Dynamic response and limit result written by plan", "Dynamische Reaktion und Grenzwert geschrieben von Plan", StringComparison.Ordinal);
        if (value.StartsWith("Ready · evaporator design ", StringComparison.Ordinal))
            return value
                .Replace("Ready · evaporator design", "Bereit · Verdampferauslegung", StringComparison.Ordinal)
                .Replace("difference", "Abweichung", StringComparison.Ordinal)
                .Replace("condenser rejection", "Verflüssiger-Wärmeabgabe", StringComparison.Ordinal);
        if (value.StartsWith("Allows the 60 s valve", StringComparison.Ordinal))
            return "Ermöglicht die 60-s-Ventil-, 120-s-Durchflussnachweis-Sequenz und die Reglerreaktion.";
        if (value.StartsWith("Flash tank ", StringComparison.Ordinal))
            return value.Replace("Flash tank", "Flashbehälter", StringComparison.Ordinal);
        if (value.EndsWith(" connection boundary", StringComparison.Ordinal))
            return value.Replace("connection boundary", "Verbindungsgrenze", StringComparison.Ordinal);
        if (value.StartsWith("Evaporator design points reconcile to ", StringComparison.Ordinal))
            return value.Replace("Evaporator design points reconcile to", "Verdampferauslegungspunkte stimmen mit", StringComparison.Ordinal).Replace("difference", "Abweichung", StringComparison.Ordinal);
        if (value.Contains(" configured lane(s)", StringComparison.Ordinal))
            return value.Replace("configured lane(s)", "konfigurierte Spuren", StringComparison.Ordinal).Replace("waiting for an active integration cycle", "Warten auf einen aktiven Integrationszyklus", StringComparison.Ordinal);
        // The German sentence needs its verb at the end, so the replacement for "circuit(s)"
        // appends the verb. "Assign each compressor to one of 2 circuit(s)." becomes "Jeden
        // Verdichter einem der 2 Kältekreise zuordnen." The word "Loaded" also gains a colon.
        if (value.StartsWith("Loaded ", StringComparison.Ordinal) && value.Contains("compressor(s) from Live System", StringComparison.Ordinal))
            return value.Replace("Loaded", "Geladen:", StringComparison.Ordinal).Replace("compressor(s) from Live System", "Verdichter aus dem Live-System", StringComparison.Ordinal).Replace("Assign each compressor to one of", "Jeden Verdichter einem der", StringComparison.Ordinal).Replace("circuit(s)", "Kältekreise zuordnen", StringComparison.Ordinal);
        // Same fallback as the French branch, but " into " becomes " mit ".
        if (value.StartsWith("Compiled revision ", StringComparison.Ordinal))
            return value.Replace("Compiled revision", "Kompilierte Revision", StringComparison.Ordinal).Replace(" into ", " mit ", StringComparison.Ordinal).Replace("indexed signal slots as plan", "indizierten Signalplätzen als Plan", StringComparison.Ordinal).Replace("activation is still required", "Aktivierung ist noch erforderlich", StringComparison.Ordinal);
        if (value.StartsWith("Loaded and compiled ", StringComparison.Ordinal))
            return value.Replace("Loaded and compiled", "Geladen und kompiliert", StringComparison.Ordinal).Replace("as a pending project", "als ausstehendes Projekt", StringComparison.Ordinal).Replace("Select Apply / Activate to replace the active runtime", "Anwenden / Aktivieren wählen, um die aktive Laufzeit zu ersetzen", StringComparison.Ordinal);
        if (value.StartsWith("Executed ", StringComparison.Ordinal) && value.Contains("skipped", StringComparison.Ordinal))
            return value.Replace("Executed", "Ausgeführt", StringComparison.Ordinal).Replace("skipped", "übersprungen", StringComparison.Ordinal);
        // Unlike the French branch, both cycles and overruns are translated here.
        if (value.Contains(" cycles · p95 ", StringComparison.Ordinal))
            return value.Replace("cycles", "Zyklen", StringComparison.Ordinal).Replace("overruns", "Überschreitungen", StringComparison.Ordinal);
        if (value.StartsWith("Plan ", StringComparison.Ordinal) && value.Contains("revision", StringComparison.Ordinal))
            return value.Replace("revision", "Revision", StringComparison.Ordinal);

        // Both "Heat Exchanger" and every "Circuit" are translated, so "C1 Heat Exchanger ·
        // Circuit 2" becomes "C1 Wärmetauscher · Kältekreis 2". Texts that begin with "Circuit "
        // were already returned above, so this branch sees only other C-prefixed titles.
        if (value.StartsWith("C", StringComparison.Ordinal) &&
            (value.Contains(" Heat Exchanger · Circuit ", StringComparison.Ordinal) ||
             value.Contains(" Heat Exchanger - Circuit ", StringComparison.Ordinal)))
            return value.Replace("Heat Exchanger", "Wärmetauscher", StringComparison.Ordinal).Replace("Circuit", "Kältekreis", StringComparison.Ordinal);
        // Same integer test as the French path, using a substring instead of a span. The parsed
        // number is reformatted, so leading zeros disappear.
        if (value.StartsWith("Compressor ", StringComparison.Ordinal) &&
            int.TryParse(value["Compressor ".Length..], out var compressorNumber))
            return $"Verdichter {compressorNumber}";
        if (value.Contains(" · Unit ", StringComparison.Ordinal))
            return value.Replace(" · Unit ", " · Einheit ", StringComparison.Ordinal);
        if (value.Contains(" / ", StringComparison.Ordinal))
            return value
                .Replace("Compressor", "Verdichter", StringComparison.Ordinal)
                .Replace("Actual Speed", "Ist-Drehzahl", StringComparison.Ordinal)
                .Replace("Demand Feedback", "Anforderungsrückmeldung", StringComparison.Ordinal)
                .Replace("Desired Speed Reference", "Drehzahlsollwert", StringComparison.Ordinal)
                .Replace("System State", "Systemzustand", StringComparison.Ordinal)
                .Replace("Access Level", "Zugriffsebene", StringComparison.Ordinal)
                .Replace("Actual Current", "Ist-Strom", StringComparison.Ordinal)
                .Replace("Actual Power", "Ist-Leistung", StringComparison.Ordinal)
                .Replace("Discharge Pressure", "Druckseite", StringComparison.Ordinal);
        // Same replacement order as the French arrow branch. Here "Water Flow" becomes
        // "Wasserdurchfluss", which no longer contains "Flow", so the final "Flow" replacement
        // cannot alter it.
        if (value.Contains(" → ", StringComparison.Ordinal))
            return value
                .Replace("Compressor", "Verdichter", StringComparison.Ordinal)
                .Replace(" Demand", " Bedarf", StringComparison.Ordinal)
                .Replace("System State", "Systemzustand", StringComparison.Ordinal)
                .Replace("Cooling Contribution", "Kühlbeitrag", StringComparison.Ordinal)
                .Replace("Entering Water Temperature", "Eintrittswassertemperatur", StringComparison.Ordinal)
                .Replace("Water Flow", "Wasserdurchfluss", StringComparison.Ordinal)
                .Replace("Water Loop", "Wasserkreis", StringComparison.Ordinal)
                .Replace("Response Time", "Reaktionszeit", StringComparison.Ordinal)
                .Replace("Value", "Wert", StringComparison.Ordinal)
                .Replace("Cooling", "Kühlung", StringComparison.Ordinal)
                .Replace("Flow", "Durchfluss", StringComparison.Ordinal);

        // German final exact table; unmatched text is returned unchanged.
        return value switch
        {
            "TI-1 Entering Water Temperature" => "TI-1 Eintrittswassertemperatur",
            "Water Loop · Design Water Flow" => "Wasserkreis · Auslegungsdurchfluss",
            "LIMIT · TI-2" => "GRENZE · TI-2",
            "DYNAMIC · TI-2 Sensor" => "DYNAMIK · TI-2-Sensor",
            "TI-2 Leaving Water Temperature" => "TI-2 Austrittswassertemperatur",
            _ => value
        };
    }

    /// <summary>
    /// Source-generated, anchored patterns used by both language methods. This one allows only
    /// digits between "Compressor " and " Demand", with nothing before or after, so "Compressor 1
    /// Demand Feedback" does not match.
    /// </summary>
    [GeneratedRegex(@"^Compressor (\d+) Demand$")]
    private static partial Regex CompressorDemandRegex();
    /// <summary>
    /// Digits followed by the exact words " System State" at the end of the string; group 1 is the
    /// compressor number.
    /// </summary>
    [GeneratedRegex(@"^Compressor (\d+) System State$")]
    private static partial Regex CompressorStateRegex();
    /// <summary>
    /// Group 1 is the number and group 2 is everything after the middle-dot separator, at least one
    /// character, which the callers copy verbatim.
    /// </summary>
    [GeneratedRegex(@"^Compressor (\d+) · (.+)$")]
    private static partial Regex CompressorEquipmentRegex();
    /// <summary>
    /// Group 1 is the digits right after C, and group 2 is the rest after one space. A text such as
    /// "Cooling Contribution · CX ..." fails here and is taken by the broader pattern below.
    /// </summary>
    [GeneratedRegex(@"^Cooling Contribution · C(\d+) (.+)$")]
    private static partial Regex CoolingContributionRegex();
    /// <summary>
    /// Broadest cooling pattern: any non-empty text after the separator. It must therefore stay
    /// after the circuit form in the callers.
    /// </summary>
    [GeneratedRegex(@"^Cooling Contribution · (.+)$")]
    private static partial Regex CoolingContributionWithoutCircuitRegex();
    /// <summary>
    /// The parentheses are escaped, so "Circuit(s)" is literal; the capital C and the exact spacing
    /// are required.
    /// </summary>
    [GeneratedRegex(@"^Plant Capacity SUM · (\d+) Circuit\(s\)$")]
    private static partial Regex PlantCapacityRegex();
    /// <summary>
    /// Matches only a digit count followed by the lower-case word compressors.
    /// </summary>
    [GeneratedRegex(@"^Common Water Loop · (\d+) compressors$")]
    private static partial Regex CommonWaterRegex();

    /// <summary>
    /// Resource-based step that runs before the language tables. In order, it tries an exact key
    /// lookup, line-by-line translation of multi-line text, an English short-circuit, a "severity:
    /// code: message" diagnostic shape, and the ordered message patterns. True means localized
    /// holds the final display text. False means nothing applied and localized holds the input,
    /// which lets Localize try the French or German table.
    /// </summary>
    private static bool TryLocalizeResource(string value, out string localized)
    {
        // Ordinal lookup, so case, spacing and punctuation must match exactly. It comes before the
        // English check, so mapped texts are replaced by resource text in every language.
        if (DisplayResourceKeys.TryGetValue(value, out var resourceKey))
        {
            // The English text is passed as the second argument alongside the key. Whatever
            // GetString returns is accepted as final, with no fallback to the language tables.
            localized = LocalizationResourceHelper.GetString(resourceKey, value);
            return true;
        }

        // Multi-line text is localized line by line through Localize, so the later steps never see
        // a newline. This branch reports success even when no line changed.
        if (value.Contains('\n'))
        {
            // Trailing carriage returns are trimmed from each line before lookup, because the
            // table keys have none. One \r is put back when the line ended with one, so in French
            // "Ready\r\nPaused" becomes "Prêt\r\nEn pause" with the line endings kept. Empty lines
            // pass through the whitespace guard in Localize unchanged.
            var lines = value
                .Split('\n')
                .Select(line => Localize(line.TrimEnd('\r')) + (line.EndsWith('\r') ? "\r" : string.Empty));
            localized = string.Join("\n", lines);
            return true;
        }

        // English UI needs no translation, so the input is returned as final. This skips the
        // diagnostic and pattern steps, so their resource formats apply only to other languages.
        if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en")
        {
            localized = value;
            return true;
        }

        // Recognises diagnostics shaped "Severity: Code: message", where the code starts with a
        // letter and has at least one more letter or digit. The non-backtracking engine and the
        // 100 ms limit bound the match time on long input.
        var diagnostic = Regex.Match(
            value,
            @"^(Information|Warning|Error): ([A-Za-z][A-Za-z0-9]+): (.+)$",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
            TimeSpan.FromMilliseconds(100));
        if (diagnostic.Success)
        {
            // Severity and message are localized recursively while the code stays as written.
            // Example in French: "Warning: Q12: Not saved" gives the resource text for Warning,
            // then ": Q12: ", then "Non enregistré" from the French table.
            localized = $"{Localize(diagnostic.Groups[1].Value)}: {diagnostic.Groups[2].Value}: {Localize(diagnostic.Groups[3].Value)}";
            return true;
        }

        // Patterns are tried in array order. The first one that both matches and has a non-empty
        // resource format wins, so the more specific patterns must stay ahead of broad ones such
        // as "Circuit (.+?)".
        foreach (var (pattern, patternKey, arguments) in DisplayMessagePatterns)
        {
            Match match;
            try
            {
                // Each pattern carries its own 100 ms timeout, so Match may throw instead of
                // returning a result.
                match = pattern.Match(value);
            }
            catch (RegexMatchTimeoutException)
            {
                // On a timeout the English text is returned as final, skipping the remaining
                // patterns and the French or German tables.
                localized = value;
                return true;
            }

            if (!match.Success)
                continue;

            // With string.Empty as the second argument, an empty result counts as no format. The
            // loop then moves on to the next pattern instead of returning an empty message.
            var format = LocalizationResourceHelper.GetString(patternKey, string.Empty);
            if (format.Length == 0)
                continue;

            // Arguments maps capture group index+1 to placeholder slot Arguments[index], so the
            // array size is the highest slot plus one. Example: "Loaded pending protocol
            // configuration: 2 channel(s), 5 endpoint(s)." has Arguments [0,1], which gives the
            // two-element array {"2", "5"} for {0} and {1}. A slot not named in Arguments would
            // stay null.
            var formatArguments = new object[arguments.Max() + 1];
            for (var index = 0; index < arguments.Length; index++)
                formatArguments[arguments[index]] = match.Groups[index + 1].Value;

            // For the two activation messages, slot 1 holds the trailing sentence that begins
            // "Activated ...", which is itself localizable text. It is passed back through
            // Localize, where "Activated revision 3 as plan P.", for example, can match its own
            // pattern.
            if (patternKey is "Integration_TextActivationSucceeded" or "Integration_TextActivationRecompiled")
                formatArguments[1] = Localize((string)formatArguments[1]);

            try
            {
                // The captures are strings, so they are inserted exactly as captured.
                // CurrentCulture serves only as the format provider, and a value such as "0.56"
                // keeps its point.
                localized = string.Format(CultureInfo.CurrentCulture, format, formatArguments);
                return true;
            }
            catch (FormatException)
            {
                // A resource format that string.Format cannot use, for example one with a
                // placeholder beyond the array, ends the pattern search entirely. The method then
                // returns false, so the language tables get a chance.
                break;
            }
        }

        // No step applied: report failure and hand back the input, which Localize then passes to
        // the French or German table or returns unchanged.
        localized = value;
        return false;
    }

    /// <summary>
    /// Exact English UI texts mapped to resource keys. Several texts can share a key: an identifier
    /// and its label both use PlantTest_Building_MachineCriterion, so both show the same
    /// translation. With the indexer initializer, a repeated text keeps the last key instead of
    /// throwing. Keys are compared ordinally, so leading and trailing spaces, as in " · interstage:
    /// ", are part of the key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DisplayResourceKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MachineCoolingWithinBand"] = "PlantTest_Building_MachineCriterion",
            ["Machine cooling contribution"] = "PlantTest_Building_MachineCriterion",
            ["BuildingSupplyTemperatureWithinBand"] = "PlantTest_Building_SupplyCriterion",
            ["Building supply temperature"] = "PlantTest_Building_SupplyCriterion",
            ["Other-chiller capacity is positive but its water flow is zero or invalid. Enter a positive Other chillers: combined flow, or select Estimate water flows from capacities."] = "PlantTest_Building_OtherFlowRequired",
            ["Other chillers are configured but every phase requests 0% output. They will provide no cooling. Set Other chillers start % / end % in the load timeline; 100% requests their full combined capacity."] = "PlantTest_Building_OtherScheduledOff",
            ["The timeline requests other-chiller cooling, but their combined capacity is zero. Enter their capacity and water flow, or set their phase outputs to 0%."] = "PlantTest_Building_OtherCapacityRequired",
            ["Pump heat, other-chiller capacity and other-chiller flow must be finite and cannot be negative."] = "PlantTest_Building_InvalidOtherValues",
            ["Initial campus return is at or below the machine leaving-water design target. The controller may have no cooling demand at startup. Review the temperatures or select Use machine design temperatures."] = "PlantTest_Building_ColdReturnWarning",
            ["The campus supply target is below the machine leaving-water design temperature. Confirm the intended operating point and other-chiller contribution."] = "PlantTest_Building_ColdTargetWarning",
            ["Complete the machine cooling capacity, evaporator flow, fluid density and entering/leaving design temperatures before initializing its campus environment."] = "PlantTest_Building_IncompleteMachineDesign",

            ["Liquid route"] = "Integration_TextLiquidRoute",
            ["Select where this condenser-outlet EXV sends liquid: directly to the evaporator or through Flash Tank A-D."] = "Integration_TextLiquidRouteHelp",
            ["Response s"] = "Integration_TextResponseSeconds",
            ["Min %"] = "Integration_TextMinimumPercent",
            ["Max %"] = "Integration_TextMaximumPercent",
            ["Fail %"] = "Integration_TextFailurePercent",
            ["Equipment ID"] = "Integration_TextEquipmentId",
            ["Function"] = "Integration_TextFunction",
            ["Position feedback"] = "Integration_TextPositionFeedback",
            ["Search canonical System signal name, stable ID, kind, or description"] = "Integration_TextSignalSearchHelp",
            ["Canonical values are the protocol-independent machine interface used by Signal Logic, equipment bindings, and Plant Tests."] = "Integration_TextCanonicalValuesHelp",
            ["Connection and device details (commissioning drill-down)"] = "Integration_TextConnectionDetails",
            ["Module canvas not generated"] = "Integration_TextCanvasMissing",
            ["Configure plant"] = "Integration_TextConfigurePlant",
            ["Configure below"] = "Integration_TextConfigureBelow",
            ["Configure compressor interstage gas and staging below. Circuit liquid routes are configured after the water systems."] = "Integration_TextInterstageHelp",
            ["Compressor interstage and staging"] = "Integration_TextInterstageTitle",
            ["Each compressor owns its interstage gas-injection branch and internal staging valve. Direct liquid routes and flash-tank liquid lines are circuit-owned and configured below."] = "Integration_TextInterstageOwnership",
            [" · interstage: "] = "Integration_TextInterstageSeparator",
            ["Design flow (kg/s)"] = "Integration_TextDesignFlowUnits",
            ["Capacity association only. FTE liquid-line valves and level remain in the circuit flash-tank card."] = "Integration_TextCapacityAssociationHelp",
            ["Direct TT liquid line (configured on this compressor): one EXV from condenser to evaporator. This route bypasses the FTE; do not add this command to the Circuit Economizer paired liquid lines."] = "Integration_TextDirectLiquidHelp",
            ["Gas branch only: FTE A or B may feed the compressor interstage inlet independently of its liquid-capacity route."] = "Integration_TextGasBranchHelp",
            ["Injection flow (kg/s)"] = "Integration_TextInjectionFlow",
            ["Capacity gain (%)"] = "Integration_TextCapacityGain",
            ["Superheat setpoint (K)"] = "Integration_TextSuperheatSetpoint",
            ["Use solenoid valve"] = "Integration_TextUseSolenoid",
            ["Use interstage modulating valve"] = "Integration_TextUseModulating",
            ["One IO-module AO or native compressor stepper; DO solenoid, modulating valve, or both are supported."] = "Integration_TextModulatingHelp",
            ["Interstage temperature"] = "Integration_TextInterstageTemperature",
            ["Interstage pressure"] = "Integration_TextInterstagePressure",
            ["TT: Leave Temperature + Discharge Pressure, or Spare T + Spare P."] = "Integration_TextTtSources",
            ["Interstage gas-branch valve — this is not an FTE liquid-line EXV."] = "Integration_TextGasValveHelp",
            ["Optional comma-separated stable IDs of Fan devices already created in Equipment management, for example fan-1,fan-2. These are not Modbus Unit IDs."] = "Integration_TextFanIdsHelp",
            ["Optional comma-separated Fan device IDs from Equipment management. Leave empty for an aggregate-only fan group; set its Modbus slave address as the endpoint Unit ID in Communication."] = "Integration_TextFanGroupIdsHelp",
            ["Expand or collapse cooling-tower bank"] = "Integration_TextExpandTower",
            ["Use enable request"] = "Integration_TextUseEnableRequest",
            ["Select a command/read-write request; do not reuse a published proof/output point."] = "Integration_TextEnableRequestHelp",
            ["Optional pump enable"] = "Integration_TextOptionalPump",
            ["Leave off when the machine only simulates water proof."] = "Integration_TextOptionalPumpHelp",
            ["Digital water proof"] = "Integration_TextDigitalWaterProof",
            ["DI published to the external controller"] = "Integration_TextDigitalProofHelp",
            ["Analog water flow"] = "Integration_TextAnalogWaterFlow",
            ["AI publishes 0–100%; 100% equals the configured design-flow full scale"] = "Integration_TextAnalogWaterFlowHelp",
            ["Optional Publish Water Ready"] = "Integration_TextPublishWaterReady",
            ["Combined result after delay and flow validation"] = "Integration_TextWaterReadyHelp",
            ["Proof delay (s)"] = "Integration_TextProofDelay",
            ["Simulated flow (kg/s)"] = "Integration_TextSimulatedFlow",
            ["100% design flow (kg/s)"] = "Integration_TextFullScaleFlow",
            ["Minimum flow"] = "Integration_TextMinimumFlow",
            ["Water heat capacity"] = "Integration_TextWaterHeatCapacity",
            ["kJ/kg·K used by the canonical evaporator heat balance"] = "Integration_TextWaterHeatCapacityHelp",
            ["Optional external request. Leave unchecked for an always-enabled internal request; do not reuse a published proof/output point."] = "Integration_TextExternalRequestHelp",
            ["Condenser pump enable"] = "Integration_TextCondenserPump",
            ["DO or compatible pump command"] = "Integration_TextPumpCommandHelp",
            ["Publish condenser Water Ready"] = "Integration_TextCondenserReady",
            ["Independent condenser-water proven result"] = "Integration_TextCondenserReadyHelp",
            ["Expand or collapse this aggregate"] = "Integration_TextExpandAggregate",
            ["Circuit refrigerant level"] = "Integration_TextCircuitLevel",
            ["Optional per-circuit vessel model. Air-cooled projects may use evaporator level; water-cooled projects may use evaporator level, condenser A/B level, or neither. Enabling one does not require the others."] = "Integration_TextCircuitLevelHelp",
            ["Expand or collapse circuit refrigerant level"] = "Integration_TextExpandCircuitLevel",
            ["EXV A command"] = "Integration_TextExvACommand",
            ["EXV B command"] = "Integration_TextExvBCommand",
            ["Refrigerant level AI"] = "Integration_TextRefrigerantLevelAi",
            ["Publishes the physical AI and the canonical circuit refrigerant-level signal."] = "Integration_TextRefrigerantLevelAiHelp",
            ["Design flow kg/s"] = "Integration_TextDesignFlow",
            ["Nominal %"] = "Integration_TextNominalPercent",
            ["Valve gain %"] = "Integration_TextValveGain",
            ["Flow gain %"] = "Integration_TextFlowGain",
            ["Circuit refrigerant levels A/B"] = "Integration_TextCircuitLevels",
            ["One level card represents circuit side A (the principal or whole vessel); side B is optional. Select whether the level is monitored in the condenser or evaporator. Each side owns up to three capacity-weighted physical EXVs leaving that vessel. Set each EXV route here: direct to the evaporator or via Flash Tank A-D."] = "Integration_TextCircuitLevelsHelp",
            ["Level monitoring vessel"] = "Integration_TextLevelVessel",
            ["Condenser is the water-cooled default. Select Evaporator only when the physical level sensor controls evaporator inventory."] = "Integration_TextLevelVesselHelp",
            ["Vessel behavior"] = "Integration_TextVesselBehavior",
            ["Liquid mass span kg"] = "Integration_TextLiquidMassSpan",
            ["Used only by stateful inventory."] = "Integration_TextInventoryOnly",
            ["Physical refrigerant level AI"] = "Integration_TextPhysicalLevelAi",
            ["Canonical level and inlet/outlet mass-flow signals are always published."] = "Integration_TextLevelSignalsHelp",
            ["Inlet gain %"] = "Integration_TextInletGain",
            ["Outlet gain %"] = "Integration_TextOutletGain",
            ["Expand or collapse flash-tank economizers"] = "Integration_TextExpandFlashTanks",
            ["Expand or collapse this circuit economizer"] = "Integration_TextExpandEconomizer",
            ["FTE-to-evaporator liquid lines"] = "Integration_TextFteLiquidLines",
            ["Configure only the downstream EXVs leaving this flash tank. Select the matching condenser-outlet EXVs once in Circuit Refrigerant Level A/B above, then set their Liquid route to this Flash Tank."] = "Integration_TextFteLiquidLinesHelp",
            ["Interstage solenoid commands are configured once on each compressor branch above. This FTE owns its downstream EXVs and vessel level; the circuit level card owns the upstream condenser-outlet EXVs."] = "Integration_TextFteOwnershipHelp",
            ["Stateful mode integrates flow over time."] = "Integration_TextStatefulHelp",
            ["Stepper command"] = "Integration_TextStepperCommand",
            ["IO Module AO or this TT compressor Stepper Output 2"] = "Integration_TextStepperCommandHelp",
            ["Use an interstage solenoid command"] = "Integration_TextSolenoidTooltip",
            ["Solenoid command"] = "Integration_TextSolenoidCommand",
            ["External controller DO; gates refrigerant mass flow"] = "Integration_TextSolenoidCommandHelp",
            ["Publish pressure"] = "Integration_TextPublishPressure",
            ["Publish temperature"] = "Integration_TextPublishTemperature",
            ["Publish the selected source to I/O TI, TT Liquid T or Spare T. Selecting a sensor channel does not change the source."] = "Integration_TextPublishTemperatureHelp",
            ["Base pressure PSIG"] = "Integration_TextBasePressure",
            ["Flow pressure gain"] = "Integration_TextFlowPressureGain",
            ["Valve relief"] = "Integration_TextValveRelief",
            ["Pressure FS"] = "Integration_TextPressureFullScale",
            ["Base SH K"] = "Integration_TextBaseSuperheat",
            ["Flow SH gain K"] = "Integration_TextFlowSuperheatGain",
            ["Valve cooling K"] = "Integration_TextValveCooling",
            ["SH setpoint K"] = "Integration_TextSuperheatSetpointShort",
            ["Stepper response s"] = "Integration_TextStepperResponse",
            ["Capacity gain at 100%"] = "Integration_TextFullCapacityGain",
            ["% uplift applied to this compressor; calibrate from manufacturer performance data"] = "Integration_TextFullCapacityGainHelp",
            ["Expand or collapse hot-gas bypass valve"] = "Integration_TextExpandBypass",
            ["Expand or collapse this holding-register adapter"] = "Integration_TextExpandAdapter",
            ["User-facing adapter name"] = "Integration_TextAdapterName",
            ["Existing-device holding register, for example 40001. Coils are configured in Communication."] = "Integration_TextRegisterHelp",
            ["This legacy holding-register adapter cannot drive an aggregate canonical command. Remove it and use the Communication coil map."] = "Integration_TextLegacyAdapterHelp",
            ["Scale"] = "Integration_TextScale",
            ["Offset"] = "Integration_TextOffset",
            ["Engineering unit ID"] = "Integration_TextEngineeringUnitId",
            ["Boolean bit index"] = "Integration_TextBooleanBit",
            ["For Boolean roles set the packed bit (0–31). Numeric roles use codec, scale, offset, and unit."] = "Integration_TextBooleanBitHelp",
            ["System Integration required"] = "Integration_TextIntegrationRequired",
            ["Server mode: local QuavoDor interface to bind (for example 0.0.0.0 or this PC's IP), not a remote slave address."] = "Integration_TextServerBindHelp",
            ["TCP port"] = "Integration_TextTcpPort",
            ["Drag to resize protocol channels and logical endpoints."] = "Integration_TextResizeChannels",
            ["HR count"] = "Integration_TextHrCount",
            ["IR count"] = "Integration_TextIrCount",
            ["Coil count"] = "Integration_TextCoilCount",
            ["Drag to resize logical endpoints and map profiles."] = "Integration_TextResizeEndpoints",
            ["+ EBM-PAPST fan"] = "Integration_TextAddEbmFan",
            ["Add the reusable project-supplied EBM-PAPST D010/D027/D100/D119 map template."] = "Integration_TextAddEbmFanHelp",
            ["+ Suction ISO coils"] = "Integration_TextAddSuctionCoils",
            ["Add six editable coil rows at PDU offsets 16-21 (PLC 00017-00022). The first four target aggregate commands; the final two begin disabled and unassigned."] = "Integration_TextAddSuctionCoilsHelp",
            ["Drag to resize the map-profile list and mapping editor."] = "Integration_TextResizeMappings",
            ["Value source"] = "Integration_TextValueSource",
            ["Template value"] = "Integration_TextTemplateValue",
            ["Drag to resize Equipment management and Compatibility migration preview."] = "Integration_TextResizeEquipment",
            ["Advanced point inspector"] = "Integration_TextPointInspector",
            ["Protocol details are optional and do not affect the engineering view."] = "Integration_TextProtocolOptional",
            ["Stable ID"] = "Integration_TextStableId",
            ["Canonical value"] = "Integration_TextCanonicalValue",
            ["Holding register"] = "Integration_TextHoldingRegister",
            ["Bit index"] = "Integration_TextBitIndex",
            ["Raw value"] = "Integration_TextRawValue",
            ["Encoding"] = "Integration_TextEncoding",
            ["Last writer"] = "Integration_TextLastWriter",
            ["System version"] = "Integration_TextSystemVersion",
            ["Select a point to inspect its protocol metadata."] = "Integration_TextSelectPointHelp",
            ["Display label used on the Signal Logic canvas. The physical System point is selected in the command list beside it."] = "Integration_TextCommandLabelHelp",
            ["Not used"] = "Integration_TextNotUsed",
            ["Not installed"] = "Integration_TextNotInstalled",
            ["Not configured"] = "Integration_TextNotConfigured",
            ["Heat exchanger"] = "Integration_TextHeatExchanger",
            ["Direct"] = "Integration_TextDirect",
            ["Direct condenser to evaporator"] = "Integration_TextDirectCondenser",
            ["Condenser"] = "Integration_TextCondenser",
            ["Evaporator"] = "Integration_TextEvaporator",
            ["Stateful mass inventory"] = "Integration_TextStatefulInventory",
            ["Legacy equilibrium target"] = "Integration_TextLegacyEquilibrium",
            ["Hot gas / load balance"] = "Integration_TextHotGasBalance",
            ["External"] = "Integration_TextExternal",
            ["Automatic pressure ratio"] = "Integration_TextAutomaticRatio",
            ["Combined"] = "Integration_TextCombined",
            ["Digital switch"] = "Integration_TextDigitalSwitch",
            ["Analog flow"] = "Integration_TextAnalogFlow",
            ["DI + AI combined"] = "Integration_TextCombinedProof",
            ["Publish a delayed digital water switch."] = "Integration_TextDigitalProofSummary",
            ["Publish analog flow and prove it against the minimum flow."] = "Integration_TextAnalogProofSummary",
            ["Require both the digital confirmation and valid analog flow."] = "Integration_TextCombinedProofSummary",
            ["No Water Confirmation signals are generated."] = "Integration_TextNoWaterProof",
            ["Canonical energize command · protocol-ready"] = "Integration_TextCanonicalAggregateCommand",
            ["SelectedModel"] = "Integration_TextSelectedModel",
            ["AO stepper + DO solenoid"] = "Integration_TextStepperSolenoid",
            ["AO stepper; no interstage solenoid"] = "Integration_TextStepperOnly",
            ["Abstract aggregate; attach native fan devices later."] = "Integration_TextAbstractAggregate",
            ["No compressor capacity route currently selects this FTE."] = "Integration_TextNoFteCapacity",
            ["Mass-flow level control"] = "Integration_TextMassFlowLevel",
            ["Interstage superheat control"] = "Integration_TextInterstageSuperheat",
            ["Compiled"] = "Integration_TextCompiled",
            ["Draft"] = "Integration_TextDraft",
            ["Active"] = "Integration_TextActive",
            ["Disabled"] = "Integration_TextDisabled",
            ["Information"] = "Integration_TextInformation",
            ["Warning"] = "Integration_TextWarning",
            ["Error"] = "Integration_TextError",
            ["Engineering"] = "Integration_TextEngineering",
            ["Metric"] = "Integration_TextMetric",
            ["Imperial"] = "Integration_TextImperial",
            ["Design calculated. Component draft updated; finish the I/O assignments and Apply topology."] = "Integration_TextDesignCalculated",
            ["System design belongs to this project. Calculate updates component values; Validate & continue stages design and logic together."] = "Integration_TextDesignBelongsToProject",
            ["Correct the highlighted numeric entries before calculating or applying topology."] = "Integration_TextNumericError",
            ["Enter cooling capacity and both evaporator design temperatures."] = "Integration_TextMissingEvaporatorDesign",
            ["Enter both condenser water design temperatures."] = "Integration_TextMissingCondenserDesign",
            ["Unified project validation passed."] = "Integration_TextValidationPassed",
            ["Unified project validation failed. Review the diagnostics below."] = "Integration_TextValidationFailed",
            ["No validated portable project is pending activation."] = "Integration_TextNoPendingActivation",
            ["Activation review failed; the previous runtime remains active."] = "Integration_TextActivationReviewFailed",
            ["Equipment management draft changed. Validate / Stage to review all relationships without changing runtime."] = "Integration_TextEquipmentDraftChanged",
            ["Equipment binding draft changed. Validate / Stage to compile it without changing runtime."] = "Integration_TextBindingDraftChanged",
            ["Protocol draft changed. Validate / Stage to compile it without changing runtime."] = "Integration_TextProtocolDraftChanged",
            ["A typed identity binding can replace this compatibility alias after review."] = "Integration_TextIdentityBindingReady",
            ["Legacy Holding-register Adapters"] = "Integration_TextLegacyHoldingAdapters",
            ["FlashTank"] = "Integration_TextFlashTankType",
            ["None"] = "Integration_TextNone",
            ["HeatExchanger"] = "Integration_TextHeatExchanger",
            ["Flow"] = "Integration_Flow",
            ["Flow coefficient"] = "Integration_FlowCoefficient",
            ["1. Design & configuration"] = "Integration_FlowDesign",
            ["2. Equipment"] = "Integration_FlowEquipment",
            ["3. Protocol"] = "Integration_FlowProtocol",
            ["4. Review & activate"] = "Integration_FlowReview",
            ["5. Plant Test"] = "Integration_FlowTest",
            ["Tools & diagnostics"] = "Integration_FlowTools",
            ["Validate & continue: Equipment"] = "Integration_FlowContinueEquipment",
            ["Validate & continue: Protocol"] = "Integration_FlowContinueProtocol",
            ["Validate & continue: Review"] = "Integration_FlowContinueReview",
            ["Back: Equipment"] = "Integration_FlowBackEquipment",
            ["Back: Design"] = "Integration_FlowBackDesign",
            ["Define System design, select equipment and map I/O. Continue validates and stages the configuration together."] = "Integration_FlowDesignDescription",
            ["Correct the Signal Logic validation errors before continuing to Equipment."] = "Integration_FlowCompileFailed",
            ["Design and configuration validated. Review equipment, then continue to Protocol."] = "Integration_FlowDesignReady",
            ["Equipment validated and staged. Configure the external controller protocol."] = "Integration_FlowEquipmentReady",
            ["Equipment has pending edits. Continue from Equipment to validate and stage them first."] = "Integration_FlowEquipmentPending",
            ["Continue from Design & configuration first to validate and stage the current System design."] = "Integration_FlowDesignPending",
            ["Review devices, equipment relationships and signal bindings. Continue validates both equipment sections."] = "Integration_FlowEquipmentDescription",
            ["Configure protocol channels and external controller signal maps. Continue validates the draft and opens unified review."] = "Integration_FlowProtocolDescription",
            ["Define the design point once. Calculate fills the component settings below; Validate & continue stages the design and logic together."] = "Integration_FlowCalculateHelp",
        };

    /// <summary>
    /// Ordered list of parameterised English messages. Each entry holds a regex anchored at both
    /// ends with lazy (.+?) captures for the variable parts, a resource key whose format string
    /// holds the translation, and the placeholder slot for each capture. Specific shapes sit before
    /// generic ones such as "Circuit (.+?)$", "Flash tank (.+?)$" and the four-part objects/signals
    /// summary, because TryLocalizeResource takes the first match with a usable format. The two
    /// "Via ... flash tank" entries differ only in capitalisation because matching is
    /// case-sensitive.
    /// </summary>
    private static readonly (Regex Pattern, string ResourceKey, int[] Arguments)[] DisplayMessagePatterns =
    [
        (new Regex(@"^Opened (.+?) as a pending project: (.+?) compressor\(s\), (.+?) circuit\(s\), (.+?) fan bank\(s\), and (.+?) aggregate\(s\)\. Saved compressor properties, behavior mode, I/O settings and XML functions restored\. Communications are stopped; review and Apply / Activate when ready\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextOpenedProjectRestored", [0,1,2,3,4]),
        (new Regex(@"^Loaded (.+?) compressor\(s\), (.+?) circuit\(s\), (.+?) fan bank\(s\), and (.+?) aggregate\(s\) from the current Signal Logic draft\. Set the design values, confirm component and I/O mappings, then select Validate \& continue: Equipment\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLoadedDraftDesign", [0,1,2,3]),
        (new Regex(@"^Loaded (.+?) compressor\(s\), (.+?) circuit\(s\), (.+?) fan bank\(s\), and (.+?) aggregate\(s\) from the opened project '(.+?)'\. Set the design values, confirm component and I/O mappings, then select Validate \& continue: Equipment\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLoadedProjectDesign", [0,1,2,3,4]),
        (new Regex(@"^Opened (.+?) as a pending project: (.+?) compressor\(s\), (.+?) circuit\(s\), (.+?) fan bank\(s\), and (.+?) aggregate\(s\)\. The active runtime was not changed; review and Apply / Activate when ready\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextOpenedProject", [0,1,2,3,4]),
        (new Regex(@"^Mixed\-compressor flash tank: (.+?) IO AO/native stepper command\(s\), (.+?) DO command\(s\), (.+?) level AI\(s\), (.+?) pressure output\(s\), and (.+?) temperature output\(s\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextFlashPointOptions", [0,1,2,3,4]),
        (new Regex(@"^Circuit (.+?) condenser inventory flow unchanged: economizer injection mass flow is needed in addition to evaporator refrigerant flow\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCondenserInventoryUnchanged", [0]),
        (new Regex(@"^Safety review passed\. Compiled the unchanged reviewed draft immediately before activation\. Activated portable project (.+?)\. (Activated .+)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextActivationRecompiled", [0,1]),
        (new Regex(@"^C(.+?) flash tank (.+?): inlet (.+?) = liquid outlet (.+?) \+ injection (.+?)\. Shared valve design scale: (.+?); downstream effective opening: (.+?)%\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextFlashTankCalculation", [0,1,2,3,4,5,6]),
        (new Regex(@"^Condenser: (.+?), assuming compressor input heat enters the refrigerant and auxiliary heat is external\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCondenserCalculation", [0]),
        (new Regex(@"^Generated cooling model calibrated to (.+?) with all (.+?) compressors at 100% and design economizer gain\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCoolingCalibrated", [0,1]),
        (new Regex(@"^Loaded pending equipment management: (.+?) connection\(s\), (.+?) device\(s\), (.+?) endpoint assignment\(s\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLoadedEquipment", [0,1,2]),
        (new Regex(@"^Project topology loaded: (.+?) circuit\(s\), (.+?) compressor\(s\), (.+?) fan bank\(s\), and (.+?) aggregate\(s\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextTopologyLoaded", [0,1,2,3]),
        (new Regex(@"^Compiled revision (.+?) into (.+?) indexed signal slots as plan (.+?); activation is still required\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCompiledRevision", [0,1,2]),
        (new Regex(@"^Activated reusable plan (.+?); stateful blocks reset according to their declared policy\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextRuntimeActivated", [0]),
        (new Regex(@"^C(.+?) flash tank (.+?): unchanged; assign its main liquid path or enter liquid outlet flow\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextFlashTankUnchanged", [0,1]),
        (new Regex(@"^Evaporator: (.+?); capacity/ΔT calculation: (.+?)\. Compressor electrical budget: (.+?) kW\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextEvaporatorCalculation", [0,1,2]),
        (new Regex(@"^Circuit (.+?): evaporator liquid (.+?) \(configured simulation model at full load\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCircuitAutoCalculation", [0,1]),
        (new Regex(@"^Legacy\-route review is incomplete: ready=(.+?), review\-required=(.+?), stale=(.+?)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLegacyRouteReview", [0,1,2]),
        (new Regex(@"^Loaded pending protocol configuration: (.+?) channel\(s\), (.+?) endpoint\(s\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLoadedProtocol", [0,1]),
        (new Regex(@"^(.+?) circuit\(s\) · (.+?) compressor\(s\) · (.+?) fan bank\(s\) · (.+?) aggregate\(s\)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextTopologySummary", [0,1,2,3]),
        (new Regex(@"^Circuit (.+?): evaporator liquid (.+?) \(entered enthalpy difference\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCircuitManualCalculation", [0,1]),
        (new Regex(@"^(.+?) connection\(s\) · (.+?) device\(s\) · (.+?) membership\(s\) · (.+?) issue\(s\)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextEquipmentSummary", [0,1,2,3]),
        (new Regex(@"^Legacy\-route review is complete: converted=(.+?), retained=(.+?)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLegacyRouteReviewed", [0,1]),
        (new Regex(@"^Applied topology and generated (.+?) Signal Logic node\(s\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextAppliedTopology", [0]),
        (new Regex(@"^Safety review passed\. Activated portable project (.+?)\. (Activated .+)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextActivationSucceeded", [0,1]),
        (new Regex(@"^Circuit (.+?): unchanged; no compressors assigned\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCircuitUnchanged", [0]),
        (new Regex(@"^(.+?) channel\(s\) · (.+?) endpoint\(s\) · (.+?) map profile\(s\)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextProtocolSummary", [0,1,2]),
        (new Regex(@"^Circuit (.+?) Side (.+?) Condenser Outlet Liquid EXVs$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCondenserExvs", [0,1]),
        (new Regex(@"^Activated reusable revision (.+?) as plan (.+?)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextActivatedReusable", [0,1]),
        (new Regex(@"^Loaded (.+?) pending equipment binding\(s\)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLoadedBindings", [0]),
        (new Regex(@"^Circuit (.+?) condenser liquid outlet: (.+?)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCondenserLiquidCalculation", [0,1]),
        (new Regex(@"^Covered by enabled binding '(.+?)'\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCoveredBinding", [0]),
        (new Regex(@"^Activated revision (.+?) as plan (.+?)\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextActivatedRevision", [0,1]),
        (new Regex(@"^Circuit (.+?) Refrigerant Level (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCircuitLevelTitle", [0,1]),
        (new Regex(@"^C(.+?) Heat Exchanger · Circuit (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextHeatExchangerCircuit", [0,1]),
        (new Regex(@"^(.+?) · (.+?) · (.+?) objects · (.+?) signals$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextProjectSummary", [0,1,2,3]),
        (new Regex(@"^Compressor (.+?) · Circuit (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCompressorCircuit", [0,1]),
        (new Regex(@"^Fan banks: (.+?) kW total\.$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextFanCalculation", [0]),
        (new Regex(@"^Cooling tower bank (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCoolingTowerBank", [0]),
        (new Regex(@"^Native equipment: (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextNativeEquipment", [0]),
        (new Regex(@"^Via Flash Tank (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextViaFlashTank", [0]),
        (new Regex(@"^Via flash tank (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextViaFlashTankLower", [0]),
        (new Regex(@"^Liquid line (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextLiquidLine", [0]),
        (new Regex(@"^Flash tank (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextFlashTank", [0]),
        (new Regex(@"^Economizer (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextEconomizerSlot", [0]),
        (new Regex(@"^Circuit (.+?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), "Integration_TextCircuit", [0]),
    ];
}
