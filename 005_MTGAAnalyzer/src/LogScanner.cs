/*
 * Reads the archived game logs in the RawLogs folder under the data path a little at a time. It
 * splits each file into blocks, where a block starts at a line containing
 * "UnityCrossThreadLogger", and takes the first brace-balanced JSON object from each block. That
 * object is routed by its top-level properties to the account, deck and match processors. Byte
 * checkpoints for each file and one shared PreMatchInfo (selected deck, confirmation, start time,
 * match id, played version) live in an AnalyzerState, which is saved whenever a checkpoint moves,
 * so the next Scan resumes after the last committed block. Old line-number checkpoints are turned
 * into byte offsets. When no context was stored, they are also replayed without database writes to
 * rebuild it.
 */
using MTGAAnalyzer.Database;
using MTGAAnalyzer.Parsers;
using MTGAAnalyzer.Services;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;

public class LogScanner
{
    private readonly AccountProcessor accountProcessor;
    private readonly AnalyzerStateManager analyzerStateManager;
    private readonly AnalyzerState analyzerState;
    private readonly AppSettings settings;
    private readonly DatabaseStateManager databaseStateManager;
    private readonly DeckProcessor deckProcessor;
    private readonly MatchProcessor processor;
    /// <summary>
    /// Reset at the start of every Scan and summed from the counts that MatchProcessor.Process
    /// returns.
    /// </summary>
    private int matchRecordsAddedCount;
    /// <summary>
    /// Flag set built with |= while one Scan runs. Scan returns it and passes it to
    /// databaseStateManager only when it is not None.
    /// </summary>
    private DatabaseUpdateType updates;
    /// <summary>
    /// One instance is mutated in place across all blocks and files, so context from one file
    /// carries into the next. SaveAnalyzerState writes it back into analyzerState.
    /// </summary>
    private readonly PreMatchInfo preMatchInfo;
    /// <summary>
    /// File length seen on the previous Scan of this instance, keyed by file name without regard to
    /// case. The first time a file is seen it only records the length. A later Scan that finds a
    /// different length sets NewLogContentDetected.
    /// </summary>
    private readonly Dictionary<string, long> observedArchiveLengths = new(StringComparer.OrdinalIgnoreCase);
    private int sampleShown;
    /// <summary>
    /// Reset to false by each Scan. Set by ScanFile only when the length of an already-seen file
    /// has changed, for example from 1000 bytes to 1200.
    /// </summary>
    public bool NewLogContentDetected { get; private set; }

    /// <summary>
    /// Creates the database folder before DatabaseManager.Initialize runs, so the database file can
    /// be created. The repositories and processors are built only after the schema is initialised,
    /// and all of them share the one database path.
    /// </summary>
    public LogScanner(AppSettings settings)
    {
        this.settings = settings;
        string dbPath = Path.Combine(
            settings.DataPath,
            "Database",
            "FirstStrike.db"
        );

        databaseStateManager = new DatabaseStateManager(settings.DataPath);
        Directory.CreateDirectory(
           Path.GetDirectoryName(dbPath)!
       );
        var databaseManager =
            new DatabaseManager(dbPath);
        databaseManager.Initialize();

        var accountRepository =
            new AccountRepository(dbPath);

        var deckRepository =
        new DeckRepository(dbPath);

        var matchRepository =
            new MatchRepository(dbPath);

        accountProcessor =
            new AccountProcessor(accountRepository);

        deckProcessor =
        new DeckProcessor(deckRepository);

        processor =
            new MatchProcessor(matchRepository);

        analyzerStateManager = new AnalyzerStateManager(
            settings.DataPath
        );

        analyzerState =
            analyzerStateManager.Load();
        // When the saved state has no PreMatchInfo, a fresh one is used, but
        // analyzerState.PreMatchInfo stays null until the first save. Scan relies on that null to
        // decide whether legacy context recovery is needed.
        preMatchInfo = analyzerState.PreMatchInfo ?? new PreMatchInfo();
    }

    public AnalyzerScanResult Scan()
    {
        // The per-run counters and the new-content flag must start clean, because the same
        // LogScanner instance may be scanned many times.
        matchRecordsAddedCount = 0;
        updates = DatabaseUpdateType.None;
        NewLogContentDetected = false;
        int logsProcessed = 0;
        string logFolder = Path.Combine(settings.DataPath, "RawLogs");

        // A missing archive folder returns an empty result and leaves the saved state untouched.
        if (!Directory.Exists(logFolder))
        {
            Console.WriteLine("Log archive folder not found: " + logFolder);
            return new AnalyzerScanResult();
        }

        Console.WriteLine("Scanning logs...");
        Console.WriteLine();

        // Files are handled in ordinal, case-insensitive name order. This fixes the order in which
        // the shared preMatchInfo passes from one file into the next.
        var files = Directory.GetFiles(logFolder, "*.log")
            .OrderBy(file =>
                Path.GetFileName(file),
                StringComparer.OrdinalIgnoreCase
            )
            .ToArray();

        // Replay runs only when line checkpoints exist but no context has been saved yet. Its save
        // sets PreMatchInfo, so it runs at most once per state file.
        if (analyzerState.PreMatchInfo == null &&
            analyzerState.FilePositions.Count > 0)
        {
            RecoverLegacyMatchContext(files);
        }

        foreach (var file in files)
        {
            // Counts only the files whose committed checkpoint moved forward in this pass.
            if (ScanFile(file))
            {
                logsProcessed++;
            }
        }

        if (updates != DatabaseUpdateType.None)
        {
            databaseStateManager.MarkUpdated(updates);
        }

        return new AnalyzerScanResult
        {
            LogsProcessedCount = logsProcessed,
            MatchRecordsAddedCount = matchRecordsAddedCount,
            Updates = updates
        };
    }

    /// <summary>
    /// Returns true only when the committed byte position moved past where this pass started.
    /// FileShare.ReadWrite lets the file be read while the game still has it open for writing.
    /// </summary>
    private bool ScanFile(string file)
    {
        string fileName = Path.GetFileName(file);

        using var fileStream = new FileStream(
            file,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite
        );

        long fileLength = fileStream.Length;
        if (observedArchiveLengths.TryGetValue(fileName, out var previousLength) &&
            fileLength != previousLength)
        {
            NewLogContentDetected = true;
        }
        observedArchiveLengths[fileName] = fileLength;

        // With no byte checkpoint, the line checkpoint (0 if absent) is converted. A result of -1
        // means the file has fewer lines than recorded, so both checkpoints fall back to 0. The
        // converted value is saved at once, so the conversion happens only once per file.
        if (!analyzerState.BytePositions.TryGetValue(fileName, out long position))
        {
            long legacyLine = analyzerState.FilePositions.TryGetValue(fileName, out var value)
                ? value
                : 0;
            position = ConvertLinePositionToBytePosition(file, legacyLine);
            if (position < 0)
            {
                Console.WriteLine(fileName + ": Legacy checkpoint invalid. Resetting position.");
                analyzerState.FilePositions[fileName] = 0;
                position = 0;
            }
            analyzerState.BytePositions[fileName] = position;
            SaveAnalyzerState();
        }

        // A checkpoint beyond the current length means the file was replaced or shortened. Both
        // checkpoints reset to 0 and nothing is read now, so the next Scan rereads the file from
        // the start.
        if (position > fileStream.Length)
        {
            Console.WriteLine(fileName + " was truncated or replaced. Resetting Analyzer position.");
            analyzerState.BytePositions[fileName] = 0;
            analyzerState.FilePositions[fileName] = 0;
            SaveAnalyzerState();
            return false;
        }

        if (position == fileStream.Length)
        {
            return false;
        }

        fileStream.Position = position;

        // committedPosition is where the next Scan should resume: the start of the first block not
        // yet processed, or earlier. startPosition is the start of the block now held in builder.
        long committedPosition = position;
        long startPosition = position;
        var builder = new StringBuilder();
        bool hitEof = false;
        bool processFailed = false;
        // A file last written before today is treated as finished, so its final unterminated line
        // is accepted as complete.
        bool allowUnterminatedFinalLine =
            File.GetLastWriteTime(file).Date < DateTime.Today;
        while (true)
        {
            long lineStart = fileStream.Position;
            if (!TryReadUtf8Line(
                fileStream,
                out string? currentLine,
                allowUnterminatedFinalLine
            ))
            {
                // A non-empty suffix without any line terminator is legitimate for
                // a historical file because that log cannot grow. A final write to
                // today's active log can append UTF-8 bytes without creating a
                // newline, so wait instead of treating it as a complete line.
                hitEof = lineStart < fileStream.Length;
                break;
            }

            // TryReadUtf8Line decodes raw bytes, so a UTF-8 byte order mark at offset 0 comes
            // through as U+FEFF and is stripped here.
            if (lineStart == 0)
            {
                currentLine = currentLine.TrimStart('\uFEFF');
            }

            // Any line containing the marker starts a new block. Lines before the first marker
            // never reach builder and are skipped.
            bool isNewBlock = currentLine.Contains("UnityCrossThreadLogger");

            if (isNewBlock)
            {
                // A block is processed only when the next header shows up, because before that
                // more of its lines may still follow. On success the checkpoint moves to this
                // header line. On failure the loop stops with the checkpoint still at or before
                // the failed block, so it is retried next Scan.
                if (builder.Length > 0)
                {
                    if (!ProcessBlock(builder.ToString()))
                    {
                        processFailed = true;
                        break;
                    }

                    committedPosition = lineStart;
                    builder.Clear();
                }

                startPosition = lineStart;
            }

            if (builder.Length > 0 || isNewBlock)
            {
                builder.AppendLine(currentLine);
            }
        }

        // A block at the physical end of today's active log is still ambiguous
        // while Arena may be writing, so until its JSON payload is complete it
        // waits for more lines or the next block header. In a finished log we
        // still attempt it at EOF because a corrupt block should not block
        // forever, but only save the position if the block truly completes.
        if (builder.Length > 0 && !hitEof && !processFailed &&
            (allowUnterminatedFinalLine || ExtractJson(builder.ToString()).Length > 0))
        {
            // Example: today's log ends with a block whose JSON braces are not yet balanced.
            // ExtractJson returns "", so the block waits. Once the braces balance, it is processed
            // here, even without a following header.
            processFailed = !ProcessBlock(builder.ToString());
            // On success the checkpoint moves to the end of the bytes read. On failure it goes
            // back to the start of this block.
            committedPosition = processFailed
                ? startPosition
                : fileStream.Position;
        }

        // committedPosition never moves below the starting position, so a save happens only when
        // progress was made.
        if (committedPosition != position)
        {
            analyzerState.BytePositions[fileName] = committedPosition;
            SaveAnalyzerState();
        }

        return committedPosition > position;
    }

    /// <summary>
    /// Reads one byte at a time so that stream.Position stays an exact byte offset that can be
    /// stored as a checkpoint. \r\n, \n and a lone \r each end a line, and the terminator is left
    /// out of the result. Decoding the whole line at once keeps multi-byte UTF-8 characters intact.
    /// Returns false with the position restored at end of data, including when nothing is left to
    /// read.
    /// </summary>
    private static bool TryReadUtf8Line(
        Stream stream,
        out string line,
        bool allowUnterminatedFinalLine)
    {
        long start = stream.Position;
        using var lineBytes = new MemoryStream();

        while (true)
        {
            int currentByte = stream.ReadByte();

            if (currentByte == -1)
            {
                if (allowUnterminatedFinalLine && lineBytes.Length > 0)
                {
                    line = Encoding.UTF8.GetString(lineBytes.ToArray());
                    return true;
                }

                // A final unterminated line can still be actively written by
                // Arena. Stop exactly at its first byte and reread it later.
                stream.Position = start;
                line = string.Empty;
                return false;
            }

            if (currentByte == '\r')
            {
                // After \r, one byte is read ahead. If that byte is not \n, the position steps
                // back so the byte begins the next line. A \r as the last byte of the file still
                // ends the line.
                int nextByte = stream.ReadByte();
                if (nextByte != '\n' && nextByte != -1)
                {
                    stream.Position--;
                }

                line = Encoding.UTF8.GetString(lineBytes.ToArray());
                return true;
            }

            if (currentByte == '\n')
            {
                line = Encoding.UTF8.GetString(lineBytes.ToArray());
                return true;
            }

            lineBytes.WriteByte((byte)currentByte);
        }
    }

    private static long ConvertLinePositionToBytePosition(
        string file,
        long linePosition)
    {
        if (linePosition <= 0)
            return 0;

        using var stream = new FileStream(
            file,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);
        using var buffered = new BufferedStream(stream, 64 * 1024);

        long linesRead = 0;
        // inLine is true when the last byte read was a terminator and false when it was ordinary
        // content.
        bool inLine = false;

        int value;
        while ((value = buffered.ReadByte()) != -1)
        {
            if (value == '\r')
            {
                long afterCarriageReturn = buffered.Position;
                int next = buffered.ReadByte();
                if (next != '\n' && next != -1)
                {
                    // Steps back within BufferedStream when the byte after \r is not \n, so that
                    // byte is counted in the next pass of the loop.
                    buffered.Position = afterCarriageReturn;
                }

                linesRead++;
                inLine = true;
            }
            else if (value == '\n')
            {
                linesRead++;
                inLine = true;
            }
            else
            {
                inLine = false;
            }

            if (linesRead == linePosition)
            {
                return buffered.Position;
            }
        }

        if (!inLine && buffered.Position > 0 && linesRead + 1 == linePosition)
        {
            return buffered.Position;
        }

        return -1;
    }

    /// <summary>
    /// Replays each file up to its legacy line checkpoint without writing to the database, only to
    /// rebuild PreMatchInfo. It skips a file whose checkpoint is past the end of that file.
    /// </summary>
    private void RecoverLegacyMatchContext(string[] files)
    {
        Console.WriteLine("Recovering match context from legacy checkpoints...");

        foreach (string file in files)
        {
            string fileName = Path.GetFileName(file);
            if (!analyzerState.FilePositions.TryGetValue(
                    fileName,
                    out var linePosition) ||
                linePosition <= 0)
            {
                continue;
            }

            // StreamReader.ReadLine splits on \r, \n and \r\n, so its line count matches the
            // converter's count.
            using var reader = new StreamReader(file, Encoding.UTF8, true);
            var builder = new StringBuilder();
            long linesRead = 0;
            string? line;
            // Reading stops at the checkpoint line, so a block cut off there is replayed with only
            // the lines that come before the checkpoint.
            while (linesRead < linePosition &&
                   (line = reader.ReadLine()) != null)
            {
                linesRead++;
                bool isNewBlock = line.Contains("UnityCrossThreadLogger");

                if (isNewBlock)
                {
                    if (builder.Length > 0)
                    {
                        RecoverLegacyContextBlock(builder.ToString());
                    }

                    builder.Clear();
                }

                if (builder.Length > 0 || isNewBlock)
                {
                    builder.AppendLine(line);
                }
            }

            // Blocks from this file that were already replayed stay applied to preMatchInfo, but
            // the partial last block is dropped.
            if (linesRead < linePosition)
            {
                Console.WriteLine(
                    "Cannot recover context from " + fileName + ": " +
                    "legacy checkpoint exceeds file length.");
                continue;
            }

            if (builder.Length > 0)
            {
                RecoverLegacyContextBlock(builder.ToString());
            }
        }

        // Saving sets analyzerState.PreMatchInfo, which stops Scan from running this recovery
        // again.
        SaveAnalyzerState();
        Console.WriteLine("Legacy match context recovery complete.");
    }

    /// <summary>
    /// Follows DispatchJson but leaves out the account, inventory and match-record steps, and calls
    /// ProcessGre read-only, so only preMatchInfo changes. Any exception skips just this block.
    /// </summary>
    private void RecoverLegacyContextBlock(string block)
    {
        try
        {
            string jsonString = ExtractJson(block);
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return;
            }

            using var doc = JsonDocument.Parse(jsonString);
            JsonElement root = doc.RootElement;

            if (root.TryGetProperty("Formats", out _) ||
                root.TryGetProperty("InventoryInfo", out _) ||
                root.TryGetProperty("authenticateResponse", out _))
            {
                return;
            }

            if (root.TryGetProperty(
                    "matchGameRoomStateChangedEvent",
                    out JsonElement match
                ))
            {
                ProcessMatch(root, match);
                var matchStateType = match
                    .GetProperty("gameRoomInfo")
                    .GetProperty("stateType");
                string matchState = matchStateType.GetString() ?? "";

                // Clears the context for one match but keeps the selected deck, so a later match
                // with the same deck needs a new confirmation.
                if (matchState == "MatchGameRoomStateType_MatchCompleted")
                {
                    preMatchInfo.SelectedDeckConfirmed = false;
                    preMatchInfo.StartTime = null;
                    preMatchInfo.PlayedDeckVersion = null;
                    preMatchInfo.MatchId = null;
                }
            }
            else if (block.Contains("<== EventSetDeckV3"))
            {
                ProcessSelectedDeck(root);
            }
            else if (root.TryGetProperty(
                    "greToClientEvent",
                    out JsonElement greToClientEvent
                ))
            {
                ProcessGre(greToClientEvent, readOnly: true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Legacy context recovery skipped a block: " + ex.Message);
        }
    }

    private void SaveAnalyzerState()
    {
        // Every checkpoint save also persists the current pre-match context, so the two stay in
        // step on disk.
        analyzerState.PreMatchInfo = preMatchInfo;
        analyzerStateManager.Save(analyzerState);
    }

    /// <summary>
    /// Returns false only when a payload cannot be handled. The caller then keeps the checkpoint
    /// before this block. A payload that cannot be extracted or parsed is logged and committed.
    /// </summary>
    private bool ProcessBlock(string block)
    {
        try
        {
            string jsonString = ExtractJson(block);

            if (string.IsNullOrWhiteSpace(jsonString))
            {
                // Some log events have no JSON payload. Those blocks are
                // committed. A malformed JSON payload is logged and committed too.
                if (block.IndexOf('{') >= 0)
                {
                    Console.WriteLine("Skipped log block with unreadable JSON payload.");
                }
                return true;
            }

            using var doc = JsonDocument.Parse(jsonString);
            DispatchJson(doc.RootElement, block);
            return true;
        }
        catch (JsonException ex)
        {
            Console.WriteLine("Skipped log block with unreadable JSON payload: " + ex.Message);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to process log block: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and only the first match is handled. The deck-selection case is
    /// found by searching the raw block text, not the JSON.
    /// </summary>
    private void DispatchJson(JsonElement root, string originalBlock)
    {
        // The format catalog is not used by the Analyzer.
        if (root.TryGetProperty("Formats", out _))
        {
            return;
        }

        if (root.TryGetProperty(
                "InventoryInfo",
                out JsonElement recordedInventoryInfo
            ))
        {
            ProcessInventoryInfo(root);
            return;
        }

        else if (root.TryGetProperty(
                "authenticateResponse",
                out JsonElement recordedAuthResponse
            ))
        {
            if (accountProcessor.ProcessAuthBlock(recordedAuthResponse))
            {
                updates |= DatabaseUpdateType.Accounts;
            }

            return;
        }
        else if (root.TryGetProperty(
                "matchGameRoomStateChangedEvent",
                out JsonElement match
            ))
        {
            // ProcessMatch runs first so that the Playing state's StartTime is already in
            // preMatchInfo when MatchProcessor.Process reads it.
            ProcessMatch(root, match);
            int addedMatches = processor.Process(originalBlock, preMatchInfo);
            if (addedMatches > 0)
            {
                matchRecordsAddedCount += addedMatches;
                updates |= DatabaseUpdateType.Matches;
            }

            var matchStateType =
                match.GetProperty("gameRoomInfo")
                .GetProperty("stateType");

            string matchState = matchStateType.GetString() ?? "";

            // A completed match clears the confirmation, start time, played version and match id,
            // while the selected deck stays.
            if (matchState == "MatchGameRoomStateType_MatchCompleted")
            {
                preMatchInfo.SelectedDeckConfirmed = false;
                preMatchInfo.StartTime = null;
                preMatchInfo.PlayedDeckVersion = null;
                preMatchInfo.MatchId = null;
            }

            return;
        }

        else if (originalBlock.Contains("<== EventSetDeckV3"))
        {
            ProcessSelectedDeck(root);
            return;
        }

        else if (root.TryGetProperty(
                "greToClientEvent",
                out JsonElement greToClientEvent
            ))
        {
            ProcessGre(greToClientEvent);
            return;
        }
    }

    /// <summary>
    /// Updates the selection only when both CourseDeckSummary and CourseDeck are present and DeckId
    /// is not blank. Otherwise the previous selection stays.
    /// </summary>
    private void ProcessSelectedDeck(JsonElement root)
    {
        if (!root.TryGetProperty(
                "CourseDeckSummary",
                out JsonElement deckSummary
            ))
        {
            return;
        }

        if (!root.TryGetProperty(
                "CourseDeck",
                out JsonElement deck
            ))
        {
            return;
        }

        if (!deckSummary.TryGetProperty(
                "DeckId",
                out var deckId
            ))
        {
            return;
        }
        string selectedDeckId = deckId.GetString();
        if (string.IsNullOrWhiteSpace(selectedDeckId))
        {
            return;
        }

        preMatchInfo.SelectedDeckId =
            selectedDeckId;

        // Clone is needed because the JsonDocument is disposed when ProcessBlock returns, and
        // these elements must outlive it and be saved with the state.
        preMatchInfo.SelectedDeckSummary =
            deckSummary.Clone();

        preMatchInfo.SelectedDeck =
            deck.Clone();

        Console.WriteLine(
            "Selected deck: " +
            preMatchInfo.SelectedDeckId
        );
    }

    /// <summary>
    /// Only the Playing state changes anything. The root "timestamp" string is read as Unix
    /// milliseconds and stored as local time. A missing timestamp throws, which makes ProcessBlock
    /// retry the block.
    /// </summary>
    private void ProcessMatch(JsonElement root, JsonElement matchEvent)
    {
        var stateTypeElement = matchEvent
                .GetProperty("gameRoomInfo")
                .GetProperty("stateType");
        string stateType = stateTypeElement.GetString() ?? "";

        if (stateType == "MatchGameRoomStateType_Playing")
        {
            preMatchInfo.StartTime =
            DateTimeOffset.FromUnixTimeMilliseconds(
                long.Parse(
                    root.GetProperty("timestamp").GetString()!
                )
            ).LocalDateTime;
        }
    }

    private void ProcessInventoryInfo(JsonElement root)
    {
        JsonElement inventory = root.GetProperty("InventoryInfo");

        bool accountUpdated =
            accountProcessor.ProcessInventoryBlock(inventory);

        if (accountUpdated)
        {
            updates |= DatabaseUpdateType.Accounts;
        }

        if (root.TryGetProperty(
                "DeckSummaries",
                out JsonElement summaries
            ))
        {
            // If Decks is absent, decks stays a default (undefined) JsonElement and is still
            // passed on.
            root.TryGetProperty(
                "Decks",
                out JsonElement decks
            );

            DatabaseUpdateType deckUpdates =
                deckProcessor.ProcessSummary(
                    summaries,
                    decks
                );

            updates |= deckUpdates;
        }
    }

    /// <summary>
    /// Does nothing until a deck has been selected. A deck message that matches sets the
    /// confirmation, but a mismatch only logs and leaves any earlier confirmation unchanged.
    /// Game-state messages are then checked for the start of a match.
    /// </summary>
    private void ProcessGre(
        JsonElement greEvent,
        bool readOnly = false)
    {
        if (preMatchInfo.SelectedDeck is not JsonElement selectedDeck)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(preMatchInfo.SelectedDeckId))
        {
            return;
        }

        if (!greEvent.TryGetProperty("greToClientMessages", out JsonElement messages))
        {
            return;
        }
        if (messages.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement message in messages.EnumerateArray())
        {
            if (message.TryGetProperty("connectResp", out JsonElement connectResp) &&
                connectResp.TryGetProperty("deckMessage", out JsonElement loadedDeck))
            {
                bool mainDeckMatches = DeckSectionMatches(selectedDeck, "MainDeck", loadedDeck, "deckCards");
                bool sideboardMatches = DeckSectionMatches(selectedDeck, "Sideboard", loadedDeck, "sideboardCards");

                if (mainDeckMatches && sideboardMatches)
                {
                    preMatchInfo.SelectedDeckConfirmed = true;
                    Console.WriteLine("Loaded deck confirmed: " + preMatchInfo.SelectedDeckId);
                }
                else
                {
                    Console.WriteLine("Loaded deck does not match selected deck: " + preMatchInfo.SelectedDeckId);
                }
            }

            if (message.TryGetProperty("gameStateMessage", out JsonElement gameStateMessage))
            {
                ProcessGameStart(gameStateMessage, readOnly);
            }
        }
    }

    /// <summary>
    /// Acts only on the start stage of game 1. The match id is stored even when the deck is
    /// unconfirmed. With a confirmed deck, readOnly looks up an existing played version, while
    /// normal processing saves the deck and raises the deck flags.
    /// </summary>
    private void ProcessGameStart(JsonElement gameStateMessage, bool readOnly = false)
    {
        if (!gameStateMessage.TryGetProperty("gameInfo", out JsonElement gameInfo))
        {
            return;
        }

        // GetProperty throws when stage is missing, which makes the block fail and be retried.
        JsonElement stage = gameInfo.GetProperty("stage");
        if ((stage.GetString() ?? "") != "GameStage_Start")
        {
            return;
        }

        if (!gameInfo.TryGetProperty("gameNumber", out var gameNumberElement))
        {
            return;
        }

        int gameNumber = gameNumberElement.GetInt32();

        if (gameNumber != 1)
        {
            return;
        }

        string matchId = gameInfo.GetProperty("matchID").GetString();
        if (string.IsNullOrWhiteSpace(matchId))
        {
            return;
        }
        preMatchInfo.MatchId = matchId;

        Console.WriteLine("Game started: " + matchId);

        if (!preMatchInfo.SelectedDeckConfirmed)
        {
            return;
        }

        if (preMatchInfo.SelectedDeckSummary is not JsonElement selectedDeckSummary) return;
        if (preMatchInfo.SelectedDeck is not JsonElement selectedDeck) return;

        if (readOnly)
        {
            preMatchInfo.PlayedDeckVersion =
                deckProcessor.FindExistingPlayedVersion(
                    selectedDeckSummary,
                    selectedDeck
                );
        }
        else
        {
            MTGAAnalyzer.Services.DeckSaveResult save =
            deckProcessor.ProcessPlayedDeck(
                selectedDeckSummary,
                selectedDeck
            );

            preMatchInfo.PlayedDeckVersion = save.Version;

            if (save.DeckUpdated)
            {
                updates |= DatabaseUpdateType.Decks;
            }

            if (save.DeckCardsUpdated)
            {
                updates |= DatabaseUpdateType.DeckCards;
            }
        }

        Console.WriteLine(
            $"Played deck confirmed: {preMatchInfo.SelectedDeckId} version {preMatchInfo.PlayedDeckVersion}");
    }

    /// <summary>
    /// The selected section holds {cardId, quantity} objects, summed per id. The loaded section is
    /// a flat array with one id per copy. Example: [{5,2},{7,1}] against [5,7,5] gives {5:2,7:1} on
    /// both sides, so the result is true. A section missing on both sides counts as a match.
    /// </summary>
    private bool DeckSectionMatches(
        JsonElement selectedDeck,
        string selectedSectionName,
        JsonElement deckMessage,
        string loadedSectionName)
    {
        var selectedCards = new Dictionary<int, int>();

        if (selectedDeck.TryGetProperty(selectedSectionName, out JsonElement selectedSection))
        {
            foreach (JsonElement card in selectedSection.EnumerateArray())
            {
                int cardId = card.GetProperty("cardId").GetInt32();
                int quantity = card.GetProperty("quantity").GetInt32();

                if (selectedCards.ContainsKey(cardId))
                {
                    selectedCards[cardId] += quantity;
                }
                else
                {
                    selectedCards[cardId] = quantity;
                }
            }
        }

        var loadedCards = new Dictionary<int, int>();

        if (deckMessage.TryGetProperty(loadedSectionName, out JsonElement loadedSection))
        {
            foreach (JsonElement cardIdElement in loadedSection.EnumerateArray())
            {
                int cardId = cardIdElement.GetInt32();

                if (loadedCards.ContainsKey(cardId))
                {
                    loadedCards[cardId]++;
                }
                else
                {
                    loadedCards[cardId] = 1;
                }
            }
        }

        // With the same count of distinct ids, checking that every selected id is present with the
        // same quantity is enough to prove the two maps are equal.
        if (selectedCards.Count != loadedCards.Count)
        {
            return false;
        }

        foreach (KeyValuePair<int, int> card in selectedCards)
        {
            if (!loadedCards.TryGetValue(card.Key, out int loadedQuantity))
            {
                return false;
            }

            if (loadedQuantity != card.Value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Starts at the first '{' and counts braces until the depth returns to zero. Braces inside
    /// JSON strings are counted too. Example: "x {\"a\":{}} y" yields {"a":{}}. Returns "" when
    /// there is no brace or the braces never balance, which ScanFile reads as an incomplete
    /// payload.
    /// </summary>
    private string ExtractJson(string block)
    {
        int start = block.IndexOf('{');
        if (start < 0)
        {
            return "";
        }

        int depth = 0;
        bool started = false;
        int end = -1;

        for (int i = start; i < block.Length; i++)
        {
            char c = block[i];

            if (c == '{')
            {
                depth++;
                started = true;
            }
            else if (c == '}')
            {
                depth--;

                if (started && depth == 0)
                {
                    end = i;
                    break;
                }
            }
        }

        if (end < 0)
        {
            return "";
        }

        return block.Substring(
            start,
            end - start + 1
        );
    }
}
