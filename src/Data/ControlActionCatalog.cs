/*
 * Holds a fixed, ordered catalogue of named app commands, each with typed argument declarations,
 * and turns it into lookups and text for callers. Find resolves a requested name to its entry by
 * exact, case-sensitive match. NamesList and UnknownActionError turn the same list into a readable
 * reply for a bad or missing name. RunActionToolJson folds every action and argument into one JSON
 * tool definition whose schema merges same-named arguments across actions. Every method reads the
 * static All list, which is built once on first use and never changed by this code, so the methods
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RalriTor.Data
{
    /// <summary>
    /// The control back-door's <c>run_action</c> surface: every app-level command a
    /// script can run by name, each with its declared request-body arguments so the
    /// MCP tool exposes them instead of an untyped blob. <see cref="All"/> holds the
    /// complete list.
    /// </summary>
    public static class ControlActionCatalog
    {
        /// <summary>One declared argument — a request-body property.</summary>
        public sealed record Arg(string Name, string Type, string Description);

        /// <summary>One action. <paramref name="Args"/> are the request-body fields
        /// beyond <c>name</c> itself.</summary>
        public sealed record Action(string Name, string Description, params Arg[] Args);

        /// <summary>
        /// Shorthands that stamp an argument with a JSON Schema type word. RunActionToolJson copies
        /// that string verbatim into the tool's inputSchema as the property's "type", so it must be
        /// one of the schema's type names. S declares free text, including the enumerations written
        /// as "a|b|c" inside descriptions, which the schema itself does not enforce.
        /// </summary>
        private static Arg S(string name, string description) => new(name, "string", description);
        /// <summary>
        /// "integer" is for whole-number fields such as bars, channel rows, lane indexes, pixel
        /// positions and voice counts.
        /// </summary>
        private static Arg I(string name, string description) => new(name, "integer", description);
        /// <summary>
        /// "number" allows fractions and is used for frames, beats, send levels, dB gains and
        /// prices.
        /// </summary>
        private static Arg N(string name, string description) => new(name, "number", description);
        /// <summary>
        /// "boolean" is for flags. Many descriptions give an omitted flag a meaning (toggle,
        /// default true, leave as is), but the schema written here records no defaults.
        /// </summary>
        private static Arg B(string name, string description) => new(name, "boolean", description);

        /// <summary>Every action, in discovery order.</summary>
        public static IReadOnlyList<Action> All { get; } = new[]
        {
            // --- song operations ----------------------------------------------------
            new Action("new", "File > New."),
            new Action("save", "File > Save."),
            new Action("save_as", "File > Save as."),
            new Action("undo", "Edit > Undo."),
            new Action("redo", "Edit > Redo."),
            new Action("open_demo", "Opens a bundled demo. Fire-and-forget: poll get_stats' playback to see when it has loaded.",
                S("demo", "synth|cerebrum|liquid|adagio-dnb|butterfly|thedark|elevation|too-many-chords|sample|selbevex2")),
            new Action("open_project", "File > Open BY PATH (the native picker is the one part that cannot be scripted). Fire-and-forget.",
                S("path", "The .ezproj (or legacy song) to open.")),
            new Action("open_deeplink", "Runs the web edition's ?open= deep link without a relaunch. Async.",
                S("spec", "What follows ?open=, e.g. central:<file>.")),
            new Action("menu", "The open popup menu (a context menu, the Stack's device picker, a dropdown) by row TEXT (#561). op list (default) answers its levels, outermost first, each row {text,enabled,submenu,open}; open walks path opening each submenu on the way (the last row is opened if it is one, else highlighted) and leaves the menu up to read or click; choose walks it and runs the last row as a click would. Every op answers the levels as they are afterwards; 404 with the rows it has when a step is not found or no menu is open.",
                S("op", "list|open|choose"),
                S("path", "Rows from the outermost level down, as \"Filter > Resonator\" (or a JSON array of row texts). Matched whole, ignoring case.")),
            new Action("pick_file", "Queues a file for the NEXT native open dialog, which then takes it silently. One shot.",
                S("path", "The file the next picker returns; empty clears the queue.")),
            new Action("save_to", "Queues a path for the NEXT native save dialog (every export: audio, MIDI, modules), which then writes there silently. One shot; desktop only.",
                S("path", "Where the next save writes; its folder must exist. Empty clears the queue.")),
            new Action("fullscreen", "Toggles borderless full-screen.",
                B("on", "true/false; omit to toggle.")),
            new Action("buddies", "selbevex live (#489): opens/closes the Buddies window and reports the buddy state. demo=true swaps in invented people so it works with no account; say queues a message from one of them for the next pulse.",
                B("demo", "true installs the invented demo buddies, false goes back to the real account; omit to leave as is."),
                B("open", "true opens the Buddies window, false closes it."),
                S("user", "With open=true: the buddy (name or id) whose conversation to open."),
                S("say", "Demo only: a message the demo buddy sends on the next pulse."),
                S("from", "Demo only: which demo buddy says it (default the first)."),
                B("pulse", "true pulses on the next frame instead of waiting for the timer.")),
            new Action("quit", "Closes the app cleanly (unsaved changes are discarded). Answers before it goes."),
            new Action("gc", "A full blocking garbage collection, so a memory reading straight after is the live set."),
            new Action("module_ui", "Opens a module's PANEL. With module, adds a channel holding that module to the song (one undoable edit, named after it; re-used on the next call) - factory, built-in device (Basic synth, Wave bank...) or your own; with channel too, opens that channel's device of that name instead, adding nothing. Without, the first panel in the song. Replies once the panel has been laid out and drawn.",
                S("module", "Module name, e.g. Korben or Basic synth (or the device's name with channel)."),
                S("channel", "Optional: a channel in the song (Master for the master) whose device to open.")),
            new Action("module_editor", "Opens the module EDITOR (node canvas). module alone adds a channel holding it as module_ui does; with channel, edits that channel's device of that name instead. 409 while a dialog is open. Replies once the editor has been laid out and drawn.",
                S("module", "Module name (or the device's name with channel)."),
                S("channel", "Optional: a channel in the song (Master for the master).")),
            new Action("preset_browser", "Opens the preset browser on a channel's first device, or on a module by name (adding its channel as module_ui does). Replies once laid out and drawn.",
                S("channel", "A channel in the song."),
                S("module", "A module by name.")),
             new Action("clip_editor", "The Clip editor: op open|close|edit|state (default state). edit points it at a SAMPLE clip (clipId from GET /clips) and opens it. The sample editor (#387) works on the clip being edited: select (start, end in frames), cursor (frame), cut, copy, paste (over the selection, else at the cursor), delete, trim, reverse, gain (db), normalize, fade_in, fade_out, silence, loop (the selection becomes the clip's loop), loop_all, cue_add (frame, else the cursor), cue_remove (index), cue_move (index, frame), start_at_cue (index), cue_name (index, text; empty clears it), intro (frame: the clip plays from there once, then loops; absent removes it), slice (the clip into clips at its cues; the editor moves to the first), prune_waves (remove unused waves from the song), preview (start or stop the preview), follow (from, to: move a pretend preview playhead and let the view follow it), zoom_fit, view (start, end in frames: what the wave shows), snap (on). Drum chop (#598): chop (on: false leaves it), chop_settings (threshold 0.02-0.6, gap 0.25-2 sixteenths, match 0.2-0.8, layers 0-0.6, keepOneOffs, snap), chop_add (frame), chop_move (index, frame), chop_remove / chop_pin / chop_unpin (index), chop_pin_all, chop_reset, chop_undo, chop_redo, chop_audition (frame), chop_play (what kit|loop|stop), chop_save_cues, chop_make (starts it; poll state for chop.making and chop.lastMake); the state has chop {on, ready, grouped, settings, bpm, region, markers, pinned, slicePads, pads, residualDb, making, lastMake}. Sequence melody (#677): melody (on: false leaves it), melody_settings (energyDb -36..-6, twm 0.3-1, grid 0.04-0.5, minNote 0.05-1 s, pitchHold 0.3-3, reader auto|attacks|pitch|periodicity), melody_add (frame, midi optional), melody_move / melody_end (index, frame), melody_pitch (index, midi), melody_remove / melody_pin / melody_unpin (index), melody_pin_all, melody_reset, melody_undo, melody_redo, melody_audition (frame), melody_play (what melody|loop|stop), melody_make (target: a melodic sampler's id or name; absent for a new channel); the state has melody {on, ready, detected, settings, bpm, region, notes [{start, end, midi, name, velocity, pinned}], frontEnd, sampleRoot, residualDb, verdict, lastMake}. Audio edits never change a sample in place: the clip moves to an edited copy (sample.entry, sample.derivedFrom). Answers the state afterwards, the sample editor's part under sample; open and edit reply once laid out and drawn.",
                 S("op", "open|close|edit|state|select|cursor|cut|copy|paste|delete|trim|reverse|gain|normalize|fade_in|fade_out|silence|loop|loop_all|cue_add|cue_remove|cue_move|cue_name|start_at_cue|intro|slice|prune_waves|preview|follow|zoom_fit|view|snap"),
                 S("clip", "The sample clip's id, for edit."),
                 N("start", "select, view: first frame."),
                 N("end", "select, view: end frame, exclusive."),
                 N("frame", "cursor, cue_add, cue_move, intro: a frame in the sample."),
                 N("index", "cue_remove, cue_move, cue_name, start_at_cue: which cue, from 0, in sample order."),
                 S("text", "cue_name: the cue's name; empty clears it."),
                 N("from", "follow: where the pretend preview playhead was, in frames."),
                 N("to", "follow: where it is now, in frames."),
                 N("db", "gain: dB, e.g. -3 or 6."),
                 B("on", "snap: snap edges to zero crossings.")),
            new Action("explorer_tab", "Opens the pattern explorer on a tab. Prefer it to clicking: a collapsed panel has no tab strip to click.",
                S("tab", "Patterns|Wave bank|Samples")),
            new Action("window_pin", "Sets a root window's pin, as its title-bar pin menu does.",
                S("window", "The window's element name from /tree, e.g. module-ui-modal."),
                S("pin", "normal|front|back")),
            new Action("select_area", "Sets the sequencer's time selection in whole bars and channel rows, and reports it.",
                I("startBar", "First bar (from 0)."), I("endBar", "End bar, exclusive."),
                I("firstRow", "First channel row."), I("lastRow", "Last channel row.")),
            new Action("clipboard", "Runs one block-clipboard operation on the current selection through the same methods the menu uses.",
                S("op", "copy|cut|cut_collapse|paste|paste_insert|duplicate|clear|insert_bars|insert_pattern")),
            new Action("glue", "Glue (#398): the named clips (else the selected ones) become one clip per channel - pattern clips one new pattern, sample clips one mixed-down sample clip. One undo step. A channel with both kinds is refused unless asSample; ask opens the question the menu would instead. Answers once the song has changed, with the new clips (left selected).",
                S("clips", "Clip ids from GET /clips, comma-separated; omit to use the current clip selection."),
                B("asSample", "Answer yes to \"Glue all as a sample clip?\" for a channel holding pattern and sample clips."),
                B("ask", "Open that question as a waiting dialog instead of answering it.")),
            new Action("convert_to_sample", "Convert to sample clip (#398): renders each named (else selected) PATTERN clip through its channel's instrument, with its ring-out, and puts a sample clip in its place. Other instances of the pattern are left alone. One undo step; answers with the new clips.",
                S("clips", "Clip ids from GET /clips, comma-separated; omit to use the current clip selection.")),
            new Action("cues_to_pads", "Send cues to drum pads (#419): the sample clip's cue regions become the pads of a new Capacitor channel below its own (its effects and mixer copied), and the clip a pattern playing them in the same rhythm. At most 16 pads; slices past the 16th keep playing from trimmed copies of the clip. One undo step; answers once the song has changed, with the pads, hits, the kit's channel and the pattern clip (left selected).",
                S("clip", "The sample clip's id, from GET /clips.")),
            new Action("select_lane_points", "Selects one automation lane's points in a beat range (lane must be expanded) and reports every point of the lane.",
                I("row", "Channel row."), I("lane", "Lane index."),
                N("startBeats", "Range start."), N("endBeats", "Range end; omit the range to just read.")),
            new Action("automation_clipboard", "One automation-clipboard operation.",
                S("op", "copy|cut|paste|delete|lock|clear_unlocked"), I("row", "Row, for paste."), I("lane", "Lane, for paste."), N("atBeats", "Where to paste.")),
            new Action("add_device", "Adds a factory module to the END of a channel's chain, as the one undoable edit the Stack's [+] makes. The module is a catalogue name or definition id; an id picks one of two same-named entries (the suite's Compressor, not the Legacy one).",
                S("channel", "Channel name."), S("module", "Catalogue name or definition id.")),
            new Action("device_voices", "Sets MaxVoices on every device in the song with that name, as one undoable edit.",
                S("module", "Device name or definition id."), I("voices", "Voices, 1 or more.")),
            new Action("automation_mode", "Live automation recording (#596): reads, or sets, a channel's automation mode, and answers what the last pass recorded and every lane's point count.",
                S("channel", "Channel name."), S("mode", "Optional: read|touch|latch|write (as the undoable edit the channel menu makes).")),
            new Action("set_param", "Sets one module param by channel / device / component name, as the undoable edit a knob drag makes.",
                S("channel", "Channel name."), S("device", "Optional: chain device name (needed when the component name is on more than one)."),
                S("component", "Component name, as the module editor shows it (a dial's own name for a panel dial)."),
                S("param", "Param id (default: value, where every dial keeps its state)."), N("value", "The new value, in the param's own units.")),
            new Action("apply_preset", "Applies a preset to a channel's device by name or id, as clicking its row in the preset browser does (one undoable edit). list:true answers every preset that device can take.",
                S("channel", "Channel name."), S("device", "Optional: chain device name (default: the channel's first device)."),
                S("preset", "Preset name or id."), B("list", "true lists the presets instead of applying one.")),
            new Action("arm", "Arms (or with on:false disarms) a channel for recording onto the timeline (#594). Session state, not an edit.",
                S("channel", "The channel's name."), B("on", "false disarms; default true.")),
            new Action("record", "The sequencer's Record button (#594): starts recording onto the armed channels (counting in from a stop), or punches out. op measure plays the metronome alone and records it back to set the recording latency; the answer is GET /transport's recorder.lastMeasure.", S("op", "toggle (default) | measure")),
            new Action("channel_volume", "Sets a channel's fader (MixerVolume) by channel name, as one undoable edit.",
                S("channel", "Channel name."), N("volume", "The new MixerVolume.")),
            new Action("midi_in", "Plays raw MIDI bytes as if a MIDI device had sent them (#593): notes play the selected channel, CC64 sustains, pitch bend bends, other controllers drive MIDI-learn bindings (or complete an armed learn). Running status carries over between calls to the same device.",
                S("bytes", "The bytes, hex by default: \"90 3C 64\" is middle C at velocity 100, \"80 3C 00\" releases it."),
                B("decimal", "Read the bytes as decimal instead (\"144 60 100\")."),
                S("device", "Which device to play as (default control-api); each has its own running status.")),
            new Action("midi_status", "Reports MIDI input (#593): backend, devices with open state, errors and seconds since activity, learned bindings, the channel notes play, what is sounding, and what the live audition has rendered (chunks, peak since the last call, held notes, bend, last note-on latency, underruns, queue depth, render time)."),
            new Action("sends", "Sends and return channels (#595): list them, or change one through the edits the Stack's Sends card makes. Answers with every send afterwards.",
                S("op", "list (default) | add | level | pre | remove | lane (adds a level lane) | add_return (a reverb return)."),
                S("channel", "The sending channel's name."), S("target", "The return channel's name."),
                N("level", "Linear send level, 0..2 (0.5 is -6 dB)."), B("pre", "Pre-fader instead of post-fader."),
                S("title", "add_return: the new return's name (not \"name\", which is the action's).")),
            new Action("drag_file", "Runs one whole OS file drag (enter, over, drop) through the app's real drop target, in process.",
                S("path", "The file to drop."),
                I("x", "Client pixel x (default: window middle)."),
                I("y", "Client pixel y.")),

            // --- developer surface ------------------------------------------------
            new Action("dump_faces", "Writes every pattern face of the open song to dir (faces.json), optionally with PCM and the song itself.",
                S("dir", "Output folder."), B("pcm", "Also write raw PCM per face."), B("song", "Also write song.ezproj.")),
            new Action("reseed_layouts", "Re-seeds every FACTORY panel from code and redraws what is open."),
            new Action("author_panel", "Saves a store module's code-authored panel as your edit of it, for the next publish.",
                S("module", "Name or id of a store module with a panel in StoreModuleSources.")),
            new Action("author_face", "Marks a store module's Stack card controls (StoreModuleFaces) on your copy of it, and gives its selectors the position names its code graph has and the copy lacks (StoreModuleSources.CopyChoiceNames), for the next publish.",
                S("module", "Name or id of a store module with a face in StoreModuleFaces."),
                B("dryRun", "Report what would be marked without saving.")),
            new Action("author_graph", "Brings a store module's code-authored graph (StoreModuleSources) onto your copy of it, keeping the package's identity, listing and provenance, for the next publish. Refuses when the code would lose a slot the package has.",
                S("module", "Name or id of a store module in StoreModuleSources."),
                B("dryRun", "Report the slots added and whether the version would be breaking, without saving.")),
            new Action("author_presets", "Saves a store module's code-authored factory bank (StoreModuleSources.BuildPresets) into your library as your presets for it, which the next publish ships. Reports added, changed (ignoring a selector's stored position count), count-only and library-only presets; never deletes.",
                S("module", "Name or id of a store module in StoreModuleSources."),
                B("dryRun", "Report the differences without saving.")),
            new Action("delete_preset", "Removes one preset from your library by id (not one an installed package lends). A stray preset for a store module of yours otherwise ships in its next version's Factory bank.",
                S("id", "The preset's id.")),
            new Action("primitives", "Every component a module graph can be built from, with its ports.",
                S("type", "Optional: one primitive's typeId.")),
            new Action("export_module", "File > Export module by path.",
                S("module", "One of your definitions, by name or id."), S("path", "The .ezmodsrc to write.")),
            new Action("import_module", "File > Import module by path.", S("path", "The bundle to import.")),
            new Action("module_art", "Sets one of your modules' channel art from an image file.",
                S("module", "Your module."), S("path", "The image.")),
            new Action("module_key", "Stores the account key the way a sign-in will; an empty body clears it.",
                S("key", "Base64, 32 bytes."), I("keyVersion", "Key version (default 1)."), S("signingPublicKey", "Base64 SPKI DER.")),
            new Action("module_install", "Installs a sealed .ezmod package from a file.", S("path", "The .ezmod.")),
            new Action("module_uninstall", "Uninstalls a store module.", S("flc", "Its four-letter code.")),
            new Action("module_installed", "Lists installed store modules and whether a key is stored."),
            new Action("module_updates", "The module-updates check (docs/module-store-design.md §5.4): what is new against the update ledger, and what the open song would be asked about on open. Without a signed-in sync, check/song/show drive the same code the startup sync and a song open do.",
                B("check", "Run what follows the startup sync: the toast for anything not yet announced, and compatible versions queued for the open song."),
                B("song", "Ask the open song's one-time question now, as opening it does (once per song object per session, as there)."),
                B("show", "Open the Module updates list."),
                B("reset", "Forget the ledger first, then re-baseline at what is installed (nothing is news afterwards)."),
                S("add", "Product code of an installed module: first adds a channel holding it at its current version, as one undoable edit.")),
            new Action("module_presets", "The presets one version of an installed store package ships (its Factory bank), by id and name.",
                S("flc", "The module's product code."), I("version", "Version (default: latest compatible)."),
                B("full", "Also each preset as the preset library stores it.")),
            new Action("module_listen", "Opens a LISTEN package into the session store (never installed) and re-materializes the song's devices.",
                S("path", "The .ezmod."), S("sessionKey", "Base64, 32 bytes."), S("signingPublicKey", "Base64 SPKI DER; optional with an account key.")),
            new Action("module_listening", "What the listen session holds and what it means for the open song."),
            new Action("preset_packs", "Every installed preset pack with the state the browser draws."),
            new Action("content_packs", "Every installed content pack, its items, and whether each item's bytes actually load."),
            new Action("import_pack", "File > Import content pack by path.", S("path", "The .zip.")),
            new Action("import_vital", "Queues a .vitalbank or .vital through the desktop file-drop path; without a path, polls {busy,converted,error}.", S("path", "The file.")),
            new Action("publish_module", "Opens the publish wizard on one of your modules.",
                S("module", "Name or id."), S("previewFrom", "selection|default"), S("publishAs", "version|remix")),
            new Action("publish_preview", "What the open publish wizard has rendered, without uploading.", S("out", "Optional: write the samples here as a WAV.")),
            new Action("render_preview", "Renders (and by default uploads) the store preview of an installed module or preset pack.",
                S("flc", "Four-letter code."), S("out", "Also write the ogg here."), S("file", "Upload this ogg instead of rendering."), B("upload", "false renders without uploading.")),
            new Action("update_listing", "Rewrites a published module's store listing without a new version.",
                S("module", "Your module."), S("description", "New description."), S("title", "New name."), S("art", "PNG to upload as box art.")),
            new Action("publish_preset_pack", "Opens the publish wizard on a preset pack built from a bank in the repo.",
                S("bank", "PublishablePresetBanks name."), S("target", "The installed module's four-letter code."), S("flc", "Optional: your pack's code, to publish a new VERSION of it instead of a new pack.")),
            new Action("publish_pack_draft", "Finishes a preset pack already on the server as a draft.",
                S("flc", "Its code."), S("art", "Optional art to upload.")),
            new Action("publish_pack", "Publishes a content pack zip to selbevex central.",
                S("path", "The .zip (with manifest.json)."), S("title", "Listing title."), S("description", "Listing description."),
                N("price", "Price; default free."), S("changelog", "What changed, for a new version.")),
            new Action("import_loop_pack", "Installs a .ezlp loop pack.", S("path", "The .ezlp.")),
            new Action("loop_packs", "Lists the loop packs on this machine."),
            new Action("add_pack_channel", "Adds a channel from a pack's channel type, its pattern bank filled with that type's loops.",
                S("pack", "Pack name."), S("type", "Channel type, e.g. bass.")),
            new Action("add_pack_group", "Adds one of the seven pack groups to the open song.", S("group", "The group, e.g. bass.")),
            new Action("pack_settings", "Sets the pack source's own settings and reports them. packName, not name.",
                S("packName", "The pack's name."), S("author", "Author."), B("twin", "Twin setting."), B("extract", "Extract setting.")),
            new Action("pack_loops", "Lists the loops the open song would publish."),
            new Action("pack_exclude", "Excludes (or re-includes) one pattern from the pack.",
                S("patternId", "The pattern's id."), B("excluded", "true to exclude.")),
            new Action("pack_updates", "Checks installed loop packs for updates.", B("show", "Open the updates dialog when there are any.")),
            new Action("export_loop_pack", "Validates the pack; with path, writes the .ezlp too (freezing ordinals).",
                S("path", "Where to write."), B("twin", "Twin setting.")),
            new Action("place_pack_loop", "Places one pack loop into the open song, as the explorer's drag will.",
                S("pack", "Pack guid."), S("loop", "Loop guid."), I("bar", "Bar (from 0).")),
            new Action("loop_pack_wizard", "Opens File > Loop pack..., the loop-pack publish wizard. The song must be a pack source."),
            new Action("attach_demo", "Attaches a demo song file to the pack source; no path detaches it.", S("path", "The demo .ezproj.")),
        };

        /// <summary>
        /// Scans All in order with an ordinal comparison, which is case-sensitive and culture-free,
        /// and returns the first entry whose name matches exactly. So "Save" or "save " does not
        /// find "save". A null or unknown name matches nothing and gives null, which a caller can
        /// pair with UnknownActionError. Each call is a fresh linear scan, so its cost grows with
        /// the size of the catalogue.
        /// </summary>
        public static Action? Find(string name)
        {
            // Order matters only if two entries shared a name: the earlier one would be returned
            // and the later one could never be found.
            foreach (var action in All)
                if (string.Equals(action.Name, name, StringComparison.Ordinal)) return action;
            // Returns null rather than throwing, so the caller decides how to report an unknown
            // name.
            return null;
        }

        /// <summary>
        /// Joins every action name in catalogue order, separated by comma and space, e.g. "new,
        /// save, save_as, undo, ...". The string is rebuilt on every call rather than cached.
        /// </summary>
        public static string NamesList()
        {
            // Sized to the catalogue up front so the list never has to grow while it is filled.
            var names = new List<string>(All.Count);
            // Takes only the names; arguments and descriptions are left out to keep error text
            // short.
            foreach (var action in All) names.Add(action.Name);
            // The separator has no trailing comma, so the last name ends the string.
            return string.Join(", ", names);
        }

        /// <summary>
        /// Builds the error text for a request whose name is missing or not in the catalogue. Null
        /// and empty both give "no action name"; otherwise the given name is quoted. For example,
        /// "sav" gives: unknown action "sav"; send "name" as one of: new, save, ... The full list
        /// is appended each time so the caller can retry without a separate lookup.
        /// </summary>
        public static string UnknownActionError(string? name) =>
            (string.IsNullOrEmpty(name) ? "no action name" : $"unknown action \"{name}\"") + "; send \"name\" as one of: " + NamesList();

        /// <summary>The MCP <c>run_action</c> tool, built from the catalogue so every
        /// action and its declared arguments are reachable as ONE assistant tool.</summary>
        public static string RunActionToolJson()
        {
            // Fixed opening sentence for the tool description. The tool exposes a single shared
            // arguments object, so which fields belong to which action is told only in this text,
            // which the loop below extends with every action.
            var summary = new StringBuilder("Runs a named app-level command directly - the same internal method the menu item calls, skipping menu navigation. The arguments object is the action's request body: name plus the fields listed. Actions:");
            // Union of argument declarations across all actions, keyed by argument name. The
            // ordinal sort makes the emitted property order deterministic and independent of
            // catalogue order. The value pairs the schema type with the description that the
            // emitted schema will carry.
            var properties = new SortedDictionary<string, (string Type, string Description)>(StringComparer.Ordinal);
            // Collected separately to become the name enum, which keeps catalogue order rather
            // than the sorted order used for properties.
            var names = new List<string>(All.Count);
            // A single pass over All feeds three outputs at once: the description text, the enum
            // names and the merged property map.
            foreach (var action in All)
            {
                // Every action is added, including those with no arguments, so each one is
                // selectable through the enum.
                names.Add(action.Name);
                // Each entry is appended as " name (args): description". For example, open_demo
                // gives " open_demo (demo): Opens a bundled demo. ..." and new gives " new: File >
                // New.". The leading space separates an entry from the previous entry's
                // description.
                summary.Append(' ').Append(action.Name);
                // Args is never null here: a params array with no arguments passed is an empty
                // array, so actions without arguments skip the bracketed list.
                if (action.Args.Length > 0)
                {
                    // The bracketed list names arguments only; their types and descriptions go
                    // into the schema properties instead.
                    summary.Append(" (");
                    // The first name gets no separator and later ones get ", ". For example,
                    // select_area yields "(startBar, endBar, firstRow, lastRow)".
                    for (var i = 0; i < action.Args.Length; i++) summary.Append(i == 0 ? "" : ", ").Append(action.Args[i].Name);
                    // Closes the argument list before the colon and description.
                    summary.Append(')');
                }
                // The action's own description follows verbatim, so its final punctuation ends the
                // entry.
                summary.Append(": ").Append(action.Description);
                // Merges this action's arguments into the shared property map, in declaration
                // order.
                foreach (var a in action.Args)
                {
                    // The first action to declare a name fixes its description. Later declarations
                    // with the same name and type add nothing, even if worded differently, so path
                    // keeps open_project's wording. When a later declaration disagrees on type,
                    // the type is blanked and the first description kept: from is a string in
                    // buddies and a number in clip_editor, so from ends up with no type and the
                    // buddies wording. A blanked type stays blank, since every later type differs
                    // from "".
                    if (!properties.TryGetValue(a.Name, out var seen)) properties[a.Name] = (a.Type, a.Description);
                    else if (seen.Type != a.Type) properties[a.Name] = ("", seen.Description);
                }
            }
            // The writer emits UTF-8 bytes into this buffer, which is read only after the writer
            // has been disposed.
            using var memory = new MemoryStream();
            // The inner using scope matters. Disposing the writer flushes its buffered output into
            // memory, and reading memory before that could return truncated JSON.
            using (var w = new Utf8JsonWriter(memory))
            {
                w.WriteStartObject(); w.WriteString("name", "run_action"); w.WriteString("description", summary.ToString());
                // inputSchema describes, as a JSON Schema object, the single arguments object a
                // caller sends.
                w.WritePropertyName("inputSchema"); w.WriteStartObject(); w.WriteString("type", "object");
                // Opens properties. The action name comes first, followed by the merged arguments
                // in sorted order.
                w.WritePropertyName("properties"); w.WriteStartObject();
                // name is written by hand because it is not declared as an Arg on any action. Its
                // description is generic because the action list lives in the tool description.
                w.WritePropertyName("name"); w.WriteStartObject(); w.WriteString("type", "string"); w.WriteString("description", "The action to run.");
                // The enum uses the names gathered in the loop and limits name to catalogue
                // entries, so adding an Action to All is enough to make it selectable.
                w.WritePropertyName("enum"); w.WriteStartArray(); foreach (var n in names) w.WriteStringValue(n); w.WriteEndArray(); w.WriteEndObject();
                // Each merged argument becomes one property. The type key is left out when a type
                // conflict blanked it, so such a property accepts any JSON value under the schema.
                // None of these properties is marked required; which ones an action needs is
                // stated only in the descriptions.
                foreach (var (k, (t, d)) in properties) { w.WritePropertyName(k); w.WriteStartObject(); if (t.Length > 0) w.WriteString("type", t); w.WriteString("description", d); w.WriteEndObject(); }
                // Closes properties, declares name as the only required field, then closes
                // inputSchema and the root object. Validation is on by default, so an extra or
                // misplaced end call makes the writer throw.
                w.WriteEndObject(); w.WritePropertyName("required"); w.WriteStartArray(); w.WriteStringValue("name"); w.WriteEndArray(); w.WriteEndObject(); w.WriteEndObject();
            }
            // Decodes the writer's UTF-8 bytes back into a string. The whole JSON document is
            // rebuilt from the catalogue on every call rather than cached.
            return Encoding.UTF8.GetString(memory.ToArray());
        }
    }
}
