/*
 * Assembles an aa-style script body into x64 machine code placed at a given base address, driving
 * the Iced Assembler mostly through reflection. Assemble tokenizes the body into Line records and
 * collects the newmem+offset section targets. It then runs RunPass repeatedly, adjusting zero
 * padding until each section lands at its declared offset. Each pass rebuilds all label state,
 * groups adjacent labels, emits data and instructions, appends tail slots and encodes. Operands
 * are parsed into registers, memory expressions and immediates, then matched against Assembler
 * overloads. All per-call state lives in instance fields, so one instance handles one Assemble
 * call at a time.
 */
namespace DrariLor.Core;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Iced.Intel;

/// <summary>
/// x64 汇编器：把 aa 脚本正文（newmem 段落、标签、@@ 匿名标签、db/dw/dd/dq 数据、寄存器与内存操作数、
/// extern 绝对地址符号）经 Iced Assembler 装配为以给定基址定位的机器码。
/// </summary>
public sealed class AaAsm
{
    public sealed class Result
    {
        public byte[] Bytes = Array.Empty<byte>();
        /// <summary>
        /// 代码体长度：首个数据标签之前的字节数；无数据标签时为总长（有 scratch 槽时减去其 4 字节）。
        /// </summary>
        public int CodeLength;
        public Dictionary<string, ulong> Symbols = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ulong> Labels  = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Output of one RunPass. Anchors maps each section's line index to the label whose address is
    /// measured against the declared offset; supplementary sections use negative keys.
    /// </summary>
    private sealed class RawPass
    {
        public AssemblerResult Res;
        public bool ScratchUsed;
        public string? FirstDataLabel;
        public byte[] Bytes = Array.Empty<byte>();
        public Dictionary<int, Label> Anchors = new();
        public Dictionary<string, Label> Labels = new(StringComparer.OrdinalIgnoreCase);
    }

    // ===== 寄存器表 =====
    // 寄存器名 → (寄存器对象, 位宽, 是否 XMM)，由静态构造器反射 AssemblerRegisters 填充。
    private static readonly Dictionary<string,(object Reg,int Width,bool Xmm)> Regs =
        new(StringComparer.OrdinalIgnoreCase);

    // ===== 内存工厂索引 =====
    // 按字节宽度索引的内存操作数工厂（__byte_ptr / __word_ptr / __dword_ptr / __qword_ptr）。
    internal static readonly Dictionary<int, object> Fac = new();
    /// <summary>
    /// Wraps an address expression or label in a qword ptr memory operand through the 8-byte
    /// factory registered by the static constructor.
    /// </summary>
    internal static object QwordPtr(object? baseExpr) => GetItem(Fac[8], baseExpr!);
    /// <summary>
    /// Reaches the Iced operator overloads through Op, so register+displacement builds a memory
    /// expression rather than an integer sum.
    /// </summary>
    internal static object Add(object? a, long b)      => Op("op_Addition", a, b);

    // ===== Assemble =====
    public Result Assemble(string body,
                           ulong newmemBase,
                           ulong returnAddr,
                           Dictionary<string, ulong> externSyms,
                           Dictionary<string, long> steps,
                           Dictionary<string, int>? stepWidths = null)
    {
        // These fields are read by Tokenize, RunPass and the emit helpers; _rip is also the base
        // address passed to the encoder.
        _rip        = newmemBase;
        _returnAddr = returnAddr;
        _extern     = externSyms;
        _steps      = steps;
        // A null stepWidths becomes an empty map, so step names in db lines then emit a single
        // byte.
        _stepWidths = stepWidths ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Tokenize must run after _extern, _steps and _stepWidths are set, because ParseData
        // resolves data tokens against them while tokenizing.
        _lines      = Tokenize(body);

        // Only sections written as newmem+offset become targets; a plain "newmem:" section has
        // sectOffset -1 and is skipped.
        _sectTargets.Clear();
        for (int i = 0; i < _lines.Count; i++)
            if (_lines[i].kind == LineKind.Section && _lines[i].sectOffset >= 0)
                _sectTargets.Add((i, _lines[i].sectOffset));
        // 正文里出现的 [newmem±偏移] 若未声明对应段落，登记为负索引的补充段落，
        // 在 RunPass 尾部各放一个 8 字节槽。
        var declaredOffs = new HashSet<int>(_sectTargets.Select(x => x.sectionOffset));
        var extraOffs = new List<int>();
        // Finds every [newmem], [newmem+N] or [qword ptr newmem-N] reference in the raw body;
        // group 1 captures the signed offset text, if any.
        foreach (Match mo in Regex.Matches(body,
                     @"\[\s*(?:qword|dword|byte|word)?\s*(?:ptr\s*)?newmem\s*([+-]\s*(?:0x)?[0-9A-Fa-f]+)?\s*\]",
                     RegexOptions.IgnoreCase))
        {
            int off = 0; string s = (mo.Groups[1].Value ?? "").Replace(" ", "");
            // The offset is hexadecimal by default, so both "+0x20" and "+20" give 32. A parse
            // failure falls back to offset 0.
            if (s.Length > 0) { try { bool neg = s.StartsWith("-"); off = (int)ParseNum(s.TrimStart('+','-'), true); if (neg) off = -off; } catch { off = 0; } }
            // Negative offsets, offsets of declared sections and repeats are ignored. A bare
            // [newmem] yields offset 0, which is added unless a newmem+0 section exists.
            if (off >= 0 && !declaredOffs.Contains(off) && !extraOffs.Contains(off)) extraOffs.Add(off);
        }
        // The key -(1000+off) keeps supplementary sections apart from real line indices, which are
        // never negative; for example, offset 0x40 gets key -1064. Sorting appends the tail slots
        // in ascending offset order.
        foreach (var off in extraOffs.OrderBy(x => x))
            _sectTargets.Add((-(1000 + off), off));

        // The first pass runs without padding, and its label addresses seed the refinement.
        var pads = new Dictionary<int, long>();
        var pass = RunPass(pads);
        // Each refinement measures where each anchor landed relative to the base and sets the
        // padding to cur + (off - rip). For example, a section at offset 0x100 whose anchor landed
        // at 0xE8 with no padding gets 0x18 bytes. A negative need is clamped to 0, because
        // padding can only push code forward. The loop stops early when no padding changes, and at
        // most five extra passes run.
        for (int iter = 0; iter < 5; iter++)
        {
            if (_sectTargets.Count == 0) break;
            var next = new Dictionary<int, long>();
            bool changed = false;
            foreach (var (idx, off) in _sectTargets)
            {
                long cur = pads.TryGetValue(idx, out var p) ? p : 0L;
                // If the anchor is missing or unbound, GetLabelRIP or the dictionary lookup
                // throws, and the current padding is kept.
                long rip; try { rip = (long)(pass.Res.GetLabelRIP(pass.Anchors[idx], 0) - newmemBase); }
                          catch { next[idx] = cur; continue; }
                long need = cur + (off - rip);
                if (need < 0) need = 0;
                if (need != cur) changed = true;
                next[idx] = need;
            }
            if (!changed) break;
            pads = next; pass = RunPass(pads);
        }

        // The last pass is used whether or not the padding converged within the iteration limit.
        var bytes = pass.Bytes;
        var res = pass.Res;
        var r   = new Result { Bytes = bytes };
        foreach (var kv in pass.Labels)
        {
            // Labels that were created but never bound make GetLabelRIP throw, so they are left
            // out of the result.
            try { r.Labels[kv.Key] = res.GetLabelRIP(kv.Value, 0); }
            catch { /* 未绑定 */ }
        }
        // 符号 = 公开标签（过滤 @@ 匿名标签与 scratchZero）
        foreach (var kv in pass.Labels)
        {
            // Names starting with "@@" are the generated names of anonymous labels.
            if (kv.Key.StartsWith("@@") || kv.Key == "scratchZero") continue;
            try { ulong rip = res.GetLabelRIP(kv.Value, 0); r.Symbols[kv.Key] = rip; }
            catch { }
        }
        // 代码体长度：首个数据标签 − 起始地址；无数据标签时为全长，有 scratch 槽则减去其 4 字节。
        if (pass.FirstDataLabel != null && r.Symbols.TryGetValue(pass.FirstDataLabel, out var fva))
            r.CodeLength = (int)(fva - _rip);
        else if (pass.ScratchUsed)
            r.CodeLength = bytes.Length - 4;
        else
            r.CodeLength = bytes.Length;
        return r;
    }

    // 一趟汇编。pads[i] 是第 i 行 Section+Offset 段落落点之前插入的零填充字节数；
    // 负索引为补充段落，其填充放在尾部。
    private RawPass RunPass(Dictionary<int, long> pads)
    {
        // Labels belong to the Assembler that created them, so a new Assembler per pass requires
        // clearing every label-related collection.
        _a = new Assembler(64);
        _labels.Clear(); _symWidth.Clear(); _intra.Clear(); _primary.Clear();
        _scratchUsed = false; _retSlots.Clear(); _retSeq = 0;
        _placed.Clear(); _firstDataLabel = null;
        var lines = _lines;

        var lblAt     = new Dictionary<int,Label>();
        var ownAnchors = new Dictionary<int, Label>();
        var alignAt   = new Dictionary<int,int>();   // 落点行 → 应插入填充的段落
        var align     = new Dictionary<int,string>(); // 段落 → 落点标签
        _newmemLabels.Clear();
        // One label is created per distinct offset, so declared and supplementary sections with
        // the same offset share it.
        foreach (var (idx, off) in _sectTargets)
            if (!_newmemLabels.ContainsKey(off)) _newmemLabels[off] = _a.CreateLabel("__nm_" + off.ToString("X"));

        // Finds each offset section's landing line, the first label, data or instruction after it.
        // spent stops later lines from also receiving that section's padding. A section without an
        // offset leaves cur unchanged.
        int? cur = null; bool spent = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var ln = lines[i];
            if (ln.kind == LineKind.Section)
            {
                if (ln.sectOffset >= 0) { cur = i; spent = false; }
                continue;
            }
            if (cur == null || spent) continue;
            // When the landing line is a label, that label becomes the section's address, linked
            // through align once the label groups exist.
            if (ln.kind == LineKind.Label)
            {
                alignAt[i] = cur.Value;
                align[cur.Value] = ln.text;
                spent = true;
            }
            else if (ln.kind == LineKind.Data || ln.kind == LineKind.Insn)
            {
                // When the landing line is data or an instruction, the section's own __nm_ label
                // is bound there by EmitAlign.
                alignAt[i] = cur.Value;
                var anchor = _newmemLabels[lines[cur.Value].sectOffset];
                ownAnchors[cur.Value] = anchor;
                lblAt[cur.Value] = anchor;
                spent = true;
            }
        }

        // Consecutive label and @@ lines share one Iced label. groupLine ends up as the line index
        // of the group's last member.
        var pendingGroup = new List<string>();
        int groupLine = 0;
        void FlushGroup()
        {
            if (pendingGroup.Count == 0) return;
            // FlushGroup names the shared label after the group's first name, maps every member
            // name to it, and marks only the first as primary.
            var anchor = _a.CreateLabel(pendingGroup[0]);
            foreach (var nm in pendingGroup) _labels[nm] = anchor;
            _primary.Add(pendingGroup[0]);
            if (pendingGroup.Exists(n => n.StartsWith("@@"))) _placed.Add((groupLine, pendingGroup[0])); // @f/@b 只认含 @@ 的组
            pendingGroup.Clear();
        }

        // Emits the section's padding as zero bytes before its landing line, then binds the
        // section's own anchor. Label is a struct, so the bound copy is stored back in both
        // dictionaries.
        void EmitAlign(int i)
        {
            if (!alignAt.TryGetValue(i, out var sec)) return;
            long pad = pads.TryGetValue(sec, out var p) ? p : 0L;
            if (pad > 0) _a.db(new byte[pad]);
            if (ownAnchors.TryGetValue(sec, out var anchor))
            {
                _a.Label(ref anchor);
                ownAnchors[sec] = anchor;
                _newmemLabels[lines[sec].sectOffset] = anchor;
            }
        }

        // 相邻标签（含 @@）合为一组，共用一个 Label；紧随标签的数据行给出该标签的宽度。
        for (int i = 0; i < lines.Count; i++)
        {
            var ln = lines[i];
            if (ln.kind == LineKind.Label)
            {
                // _intra records every named label so that BuildMem and DetectExternSpill treat
                // [name] as an in-program reference.
                _intra.Add(ln.text);
                pendingGroup.Add(ln.text);
                groupLine = i;
                // _firstDataLabel is the first label either in data mode or followed directly by a
                // data line; Assemble uses it to compute CodeLength.
                if (ln.isData && _firstDataLabel == null) _firstDataLabel = ln.text;
            }
            else if (ln.kind == LineKind.Anon)
            {
                pendingGroup.Add("@@" + i);
                groupLine = i;
            }
            else
            {
                FlushGroup();
                // A width is recorded only when the data line directly follows the label. For
                // example, "val:" followed by "dd 0" gives _symWidth["val"] = 4, so [val] defaults
                // to dword ptr.
                if (ln.kind == LineKind.Data && i > 0 && lines[i - 1].kind == LineKind.Label)
                    _symWidth[lines[i - 1].text] = ln.dataWidth;
            }
        }
        FlushGroup();
        _scratchZero = _a.CreateLabel("scratchZero");
        // A section that lands on a label uses that label's entry, so a [newmem+off] reference
        // resolves to the same address.
        foreach (var kv in align)
        {
            if (_labels.TryGetValue(kv.Value, out var lbl))
            {
                int off = lines[kv.Key].sectOffset;
                if (off >= 0) _newmemLabels[off] = lbl;
            }
        }

        Label bound = default; // 最近绑定的组首 Label，同组其余名字取它
        for (int i = 0; i < lines.Count; i++)
        {
            var ln = lines[i];
            switch (ln.kind)
            {
                case LineKind.Section:
                    continue;
                case LineKind.Label:
                    EmitAlign(i);
                    if (_primary.Contains(ln.text))
                    {
                        // Binds through a ref into the dictionary entry, so _labels holds the
                        // bound value that later references use.
                        ref var lr = ref CollectionsMarshal.GetValueRefOrNullRef(_labels, ln.text);
                        _a.Label(ref lr);
                        bound = lr;
                    }
                    else _labels[ln.text] = bound;
                    continue;
                case LineKind.Anon:
                    { var an = $"@@{i}";
                      if (_primary.Contains(an)) { ref var l = ref CollectionsMarshal.GetValueRefOrNullRef(_labels, an); _a.Label(ref l); bound = l; }
                      else _labels[an] = bound;
                      continue; }
                case LineKind.Data:
                    EmitAlign(i);
                    EmitData(ln);
                    continue;
                case LineKind.Insn:
                    EmitAlign(i);
                    EmitInsn(ln, i);
                    continue;
            }
        }
        // 补充段落：按填充对齐后各放一个 dq 0 槽。
        foreach (var (idx, off) in _sectTargets)
        {
            if (idx >= 0) continue;
            long pad = pads.TryGetValue(idx, out var p) ? p : 0L;
            if (pad > 0) _a.db(new byte[pad]);
            // Binds a local copy and writes it back, because Label is a value type.
            var el = _newmemLabels[off]; _a.Label(ref el); _a.dq(0);
            _newmemLabels[off] = el;
            lblAt[idx] = el;
        }

        if (_scratchUsed) { _a.Label(ref _scratchZero); _a.dd(0); }
        // Each slot is an 8-byte value placed after the code. Slots from EmitAbsIndirectJmp hold
        // their fixed target. Slots from spilled jmp/call start as 0 and are written at run time
        // by the emitted mov.
        foreach (var (lb, target) in _retSlots)
        {
            var lb2 = lb; _a.Label(ref lb2); _a.dq(target);
        }
        // Anchors for label-landing sections are taken from _labels, where the bound copies now
        // live.
        foreach (var kv in align)
        {
            if (_labels.TryGetValue(kv.Value, out var l)) lblAt[kv.Key] = l;
        }
        foreach (var (idx, anchor) in ownAnchors) lblAt[idx] = anchor;

        using var ms = new MemoryStream();
        var cw = new StreamCodeWriter(ms);
        // The ReturnNewInstructionOffsets option lets label addresses be read back from the result
        // through GetLabelRIP.
        var res = _a.Assemble(cw, _rip, BlockEncoderOptions.ReturnNewInstructionOffsets);
        var bytes = ms.ToArray();
        return new RawPass {
            Bytes   = bytes,
            Res     = res,
            Anchors = lblAt,
            Labels  = new Dictionary<string, Label>(_labels, StringComparer.OrdinalIgnoreCase),
            ScratchUsed = _scratchUsed,
            FirstDataLabel = _firstDataLabel,
        };
    }

    /// <summary>
    /// Emits the array that ParseData filled for the line's directive; db writes all its bytes in a
    /// single call.
    /// </summary>
    private void EmitData(Line ln)
    {
        switch (ln.op)
        {
            case "dd": foreach (var d in ln.dwords) _a.dd(d); break;
            case "dq": foreach (var d in ln.qwords) _a.dq(d); break;
            case "dw": foreach (var d in ln.words)  _a.dw(d); break;
            case "db": _a.db(ln.bytes); break;
        }
    }

    // ===== extern 越界中转 =====
    // x64 指令寻址是 RIP 相对 ±2GB / 绝对 disp32，远处的 extern 绝对地址无法直接作操作数。
    // 此类指令：push 一个空闲寄存器 → mov 该寄存器,<abs64> → 把内存操作数里的 extern 名替换为
    // 该寄存器名 → 发射原指令 → 恢复该寄存器（间接 jmp/call 则先取出目标存入尾部槽、恢复寄存器，再经槽转移）。
    // 仅处理以裸 extern 名为整个地址的内存形式。

    private static readonly string[][] SpillRegGroups = new[]
    {
        new[]{"r11","r11d","r11w","r11b"}, new[]{"r10","r10d","r10w","r10b"},
        new[]{"r9","r9d","r9w","r9b"},     new[]{"r8","r8d","r8w","r8b"},
        new[]{"rax","eax","ax","al"},      new[]{"rbx","ebx","bx","bl"},
        new[]{"rcx","ecx","cx","cl"},      new[]{"rdx","edx","dx","dl"},
        new[]{"rsi","esi","si","sil"},     new[]{"rdi","edi","di","dil"},
    };

    // Assembler 重载解析缓存（名 → 按立即数精度排名的方法候选表），跨装载共享
    private static readonly Dictionary<string,MethodInfo[]> _asmCache =
        new(StringComparer.OrdinalIgnoreCase);

    // 整行跳过的伪指令调用（name(...)）
    private static readonly HashSet<string> Directives =
        new(StringComparer.OrdinalIgnoreCase) { "aobscanmodule", "alloc", "label", "registersymbol", "dealloc" };

    /// <summary>
    /// Checks for a whole-word match of any width alias. For example, "[rax+8]" or "al" marks the
    /// rax group as used.
    /// </summary>
    private static bool GroupUsed(string[] grp, List<string> ops)
    {
        foreach (var o in ops)
            foreach (var r in grp)
                if (Regex.IsMatch(o, @"\b" + r + @"\b", RegexOptions.IgnoreCase)) return true;
        return false;
    }

    // 绝对地址 < 2^31 可直接编码；更高的地址只有 mov 与 rax 族寄存器配对时可直接编码。
    private static bool CanEncodeAbsolute(string mnem, List<string> ops, int memIdx, ulong abs)
    {
        // Addresses below 2^31 fit a sign-extended disp32; 0x7FFFFFFF passes and 0x80000000 does
        // not. A mov with an accumulator register can use the 64-bit absolute moffs form.
        if (abs < 0x80000000UL) return true;
        if (!mnem.Equals("mov", StringComparison.OrdinalIgnoreCase)) return false;
        for (int i = 0; i < ops.Count; i++)
        {
            if (i == memIdx) continue;
            var t = ops[i].Trim().ToLowerInvariant();
            if (t=="rax" || t=="eax" || t=="ax" || t=="al") return true;
        }
        return false;
    }

    /// <summary>
    /// For each operand whose whole address is a single identifier, known as an extern and not
    /// directly encodable, this picks a free register group and rewrites the operand to use it. It
    /// returns the rewritten copy, or null when nothing was spilled.
    /// </summary>
    private (List<(ulong abs, string reg)> spills, List<string>? ops) DetectExternSpill(Line ln)
    {
        var spills  = new List<(ulong abs, string reg)>();
        if (ln.operands.Count == 0) return (spills, null);
        var ops = new List<string>(ln.operands);
        for (int i = 0; i < ops.Count; i++)
        {
            var m = Regex.Match(ops[i], @"\[\s*(?:(?:qword|dword|byte|word)\s+ptr\s*)?([A-Za-z_]\w*)\s*\]");
            if (!m.Success) continue;
            string sym = m.Groups[1].Value;
            if (Regs.ContainsKey(sym) || sym.Equals("newmem", StringComparison.OrdinalIgnoreCase) || _intra.Contains(sym))
                continue; // 寄存器 / 伪符号 / 程序内标签
            if (!_extern.TryGetValue(sym, out var abs)) continue; // 未知符号，交由 Assembler 报错
            if (CanEncodeAbsolute(ln.op, ops, i, abs)) continue;
            string? rn = null;
            // The claimed set is rebuilt for each operand, so two spilled operands in one
            // instruction get different registers.
            var claimed = new HashSet<string>(spills.Select(x => x.reg), StringComparer.OrdinalIgnoreCase);
            foreach (var grp in SpillRegGroups)
            {
                if (claimed.Contains(grp[0]) || GroupUsed(grp, ops)) continue;
                rn = grp[0];
                break;
            }
            if (rn == null) throw new Exception("extern 中转：无空闲寄存器可用（["+m.Groups[1].Value+"]）");
            spills.Add((abs, rn));
            if (Environment.GetEnvironmentVariable("AASM_DEBUG") == "1")
                Console.Error.WriteLine($"[spill] op={ln.op} sym={sym} abs=0x{abs:X} reg={rn} ops={string.Join(" | ", ln.operands)}");
            // Only the symbol text is replaced, so a size prefix survives. For example, "qword ptr
            // [foo]" becomes "qword ptr [r11]".
            ops[i] = ops[i].Substring(0, m.Groups[1].Index) + rn + ops[i].Substring(m.Groups[1].Index+m.Groups[1].Length);
        }
        return spills.Count>0 ? (spills, ops) : (spills, null);
    }

    /// <summary>
    /// Wraps the instruction with a save and load of each spill register. For example, "add
    /// ecx,[foo]" with a high foo becomes push r11; mov r11, abs; add ecx,[r11]; pop r11.
    /// </summary>
    private void EmitInsn(Line ln, int lineIdx)
    {
        var (spills, overriddenOps) = DetectExternSpill(ln);
        if (spills.Count == 0) { EmitInsnCore(ln, lineIdx); return; }
        foreach (var (abs, rn) in spills)
        {
            InvokeAsm("push", new object[]{ Regs[rn].Reg });
            InvokeAsm("mov",  new object[]{ Regs[rn].Reg, abs });
        }
        // Branches load the target from [reg] into a tail slot and pop the register before
        // transferring. This way the register is already restored when control leaves. Only the
        // first spill register is used here.
        if (ln.op == "jmp" || ln.op == "call")
        {
            var reg  = Regs[spills[0].reg].Reg;
            var slot = _a.CreateLabel("__ret_" + _retSeq++);
            InvokeAsm("mov", new object[]{ reg, QwordPtr(reg) });
            InvokeAsm("mov", new object[]{ QwordPtr(slot), reg });
            InvokeAsm("pop", new object[]{ reg });
            InvokeAsm(ln.op, new object[]{ QwordPtr(slot) });
            _retSlots.Add((slot, 0));
            return;
        }
        if (overriddenOps != null && !ReferenceEquals(overriddenOps, ln.operands))
        {
            var sub = new Line { kind=ln.kind, text=ln.text, op=ln.op, operands=overriddenOps,
                                 isData=ln.isData, dataWidth=ln.dataWidth, dwords=ln.dwords,
                                 qwords=ln.qwords, words=ln.words, bytes=ln.bytes,
                                 sectOffset=ln.sectOffset };
            EmitInsnCore(sub, lineIdx);
        }
        else EmitInsnCore(ln, lineIdx);
        // Pops run in reverse order of the pushes, so each register gets back its own saved value.
        for (int i = spills.Count-1; i >= 0; i--)
            InvokeAsm("pop", new object[]{ Regs[spills[i].reg].Reg });
    }

    // jmp qword ptr [槽]，槽放在代码尾部，内存 64 位绝对目标
    private void EmitAbsIndirectJmp(ulong target)
    {
        var slot = _a.CreateLabel("__ret_" + _retSeq++);
        InvokeAsm("jmp", new object[]{ QwordPtr(slot) });
        _retSlots.Add((slot, target));
    }

    private void EmitInsnCore(Line ln, int lineIdx)
    {
        string m = ln.op;

        // nop —— 支持 "nop N"（N 个单字节 nop）
        if (m == "nop")
        {
            int cnt = 1;
            if (ln.operands.Count == 1) cnt = (int)ParseNum(ln.operands[0], true);
            for (int i = 0; i < cnt; i++) _a.nop();
            return;
        }

        // jmp / Jcc 单操作数：内存、标签、extern 名或 return（跳回返回地址）
        if (m == "jmp" || IsJcc(m))
        {
            var tgt = ln.operands[0].Trim();
            if (tgt.Equals("return", StringComparison.OrdinalIgnoreCase))
            { EmitAbsIndirectJmp(_returnAddr); return; }
            // A memory target such as "jmp [rax]" or "jmp qword ptr [slot]" becomes an indirect
            // branch.
            if (tgt.Contains('['))
            {
                object memop = BuildMem(tgt, m, 0, false, out _);
                InvokeAsm(m, new object[]{ memop });
                return;
            }
            // A script label takes precedence over an extern of the same name.
            if (!_labels.ContainsKey(tgt) && _extern.TryGetValue(tgt, out var abs))
            { InvokeAsm(m, new object[]{ abs }); return; } // extern 绝对地址
            InvokeAsm(m, new object[] { ResolveJumpLabel(tgt, lineIdx) });
            return;
        }

        var ops = new List<Operand>();
        // 符号化内存的尺寸提示：首个非 XMM 寄存器操作数的宽度（无则 0）
        int siblingWidth = SiblingRegWidth(ln.operands);
        bool sse = IsSse(m);
        foreach (var raw in ln.operands)
            ops.Add(ParseOperand(raw, m, siblingWidth, sse));

        EmitGeneric(m, ops);
    }

    /// <summary>
    /// Only these spellings count as conditional jumps; any other branch mnemonic goes through the
    /// generic operand path.
    /// </summary>
    private static bool IsJcc(string m) =>
        m=="je"||m=="jb"||m=="jg"||m=="ja"||m=="jz"||m=="js"||m=="jl"||
        m=="jne"||m=="jns"||m=="jnz"||m=="jae"||m=="jbe"||m=="jge"||m=="jle";
    private static bool IsSse(string m) => m==
        "comiss"||m=="addss"||m=="subss"||m=="mulss"||m=="movss"||m=="divss"||m=="ucomiss";
    private static bool IsX87(string m) => m=="fld"||m=="fstp"||m=="fsub"||m=="fmul"||m=="fild"||m=="fadd"||m=="fistp";

    // 首个非 XMM 寄存器操作数的位宽（内存操作数的尺寸提示源）
    private int SiblingRegWidth(List<string> operands)
    {
        foreach (var t in operands)
        {
            var s = t.Trim();
            if (s.StartsWith("[")) continue;
            if (Regs.TryGetValue(s, out var ri) && !ri.Xmm) return ri.Width;
        }
        return 0;
    }

    // reg*scale：反射调用 op_Multiply，比例以 long 传入
    private static object Mul(object reg, int scale) => Op("op_Multiply", reg, (long)scale);

    private Label ResolveJumpLabel(string tgt, int lineIdx)
    {
        // @f / @b：最近的后继 / 前驱 @@ 标签组
        if (tgt == "@f")
        {
            var f = _placed.Where(p => p.line > lineIdx).OrderBy(p => p.line).Select(p => (Label?)_labels[p.name]).FirstOrDefault();
            if (f.HasValue) return f.Value;
            throw new Exception("@f 无后继标签");
        }
        if (tgt == "@b")
        {
            var b = _placed.Where(p => p.line < lineIdx).OrderByDescending(p => p.line).Select(p => (Label?)_labels[p.name]).FirstOrDefault();
            if (b.HasValue) return b.Value;
            throw new Exception("@b 无前驱标签");
        }
        if (_labels.TryGetValue(tgt, out var d)) return d;
        throw new Exception("未知跳转目标: " + tgt);
    }

    /// <summary>
    /// Tries, in order, a memory form, a register name, an extern name and finally a number parsed
    /// as hexadecimal by default. An unknown name fails in ParseNum with an exception.
    /// </summary>
    private Operand ParseOperand(string raw, string mnem, int siblingWidth, bool sse)
    {
        string s = raw.Trim();
        if (s.Contains("["))
        {
            return Operand.M(BuildMem(s, mnem, siblingWidth, sse, out _));
        }
        if (Regs.TryGetValue(s, out var ri)) return Operand.R(ri.Reg);
        // 裸 extern 名 = 绝对地址
        if (_extern.TryGetValue(s, out var abs)) return Operand.I((long)abs);
        // 数字
        return Operand.I(ParseNum(s, true));
    }

    /// <summary>
    /// Accepts "dword ptr [..]" and "dword [..]" alike. The longer "ptr" forms are tried first, so
    /// their prefix is removed whole.
    /// </summary>
    private object BuildMem(string s, string mnem, int siblingWidth, bool sse, out int size)
    {
        int explicitSize = 0;
        string w = s;
        foreach (var (tok,sz) in new[]{("byte ptr",1),("word ptr",2),("dword ptr",4),("qword ptr",8),
                                        ("byte",1),("word",2),("dword",4),("qword",8)})
        {
            if (w.StartsWith(tok+" ", StringComparison.OrdinalIgnoreCase)
             || w.StartsWith(tok+"[", StringComparison.OrdinalIgnoreCase))
            { explicitSize=sz; w=w.Substring(tok.Length).TrimStart(); break; }
        }
        // The memory text is taken between the first '[' and the first ']'.
        int lb = w.IndexOf('['); int rb = w.IndexOf(']');
        var inner = w.Substring(lb+1, rb-lb-1).Trim();

        // 纯符号内存（[newmem±偏移] / [标签] / [extern]）：无寄存器
        if (!ContainsReg(inner))
        {
            if (inner.Equals("newmem", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("newmem+", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("newmem-", StringComparison.OrdinalIgnoreCase))
            {
                long off = 0;
                var rest = inner.Substring("newmem".Length).Trim();
                if (rest.Length > 0) { bool ng=rest.StartsWith("-"); long v=ParseNum(rest.TrimStart('+','-').Trim(),true); off = ng?-v:v; }
                // Without an explicit size, the default is the sibling register's width in bytes,
                // or 4.
                size = explicitSize != 0 ? explicitSize : (siblingWidth != 0 ? siblingWidth/8 : 4);
                // 段落偏移 → 段落标签；其余偏移回退绝对地址
                if (_newmemLabels.TryGetValue((int)off, out var nl))
                    return GetItem(FacFor(explicitSize, siblingWidth, sse, size), nl);
                return GetItem(FacFor(explicitSize, siblingWidth, sse, size), (long)_rip + off);
            }
            if (_intra.Contains(inner))
            {
                // A label's own data width is preferred as the fallback size, for example 8 for a
                // dq label. It still yields to an explicit size, an SSE mnemonic or a sibling
                // register in FacFor.
                size = _symWidth.TryGetValue(inner, out var w2) ? w2 : (explicitSize != 0 ? explicitSize : 4);
                return GetItem(FacFor(explicitSize, siblingWidth, sse, size), _labels[inner]);
            }
            if (_extern.TryGetValue(inner, out var abs2))
            {
                size = explicitSize != 0 ? explicitSize : (siblingWidth != 0 ? siblingWidth/8 : 4);
                return GetItem(FacFor(explicitSize, siblingWidth, sse, size), (long)abs2);
            }
            throw new Exception("未解析的符号内存: [" + inner + "]");
        }

        // 寄存器内存
        string? preg=null, ireg=null; int scale=1;
        long disp=0; bool haveDisp=false;
        foreach (var (neg, term) in SplitAddr(inner))
        {
            if (term.Contains('*'))
            {
                var sp=term.Split('*');
                ireg = sp[0].Trim();
                scale = (int)ParseNum(sp[1].Trim(), true);
            }
            else if (Regs.ContainsKey(term)) { if (preg==null) preg=term; else ireg=term; }
            else
            {
                // Displacement names found in _steps resolve to their numeric values; anything
                // else is parsed as hexadecimal.
                long v = ResolveDisp(term);
                disp += neg ? -v : v; haveDisp=true;
            }
        }
        // SSE scalar mnemonics default to 4 bytes, because they operate on single-precision
        // values.
        size = explicitSize != 0 ? explicitSize : (sse ? 4 : (siblingWidth!=0 ? siblingWidth/8 : 4));
        var facRef = FacFor(explicitSize, siblingWidth, sse, size);

        object expr;
        if (ireg != null)
        {
            object idx = scale > 1 ? Mul(Regs[ireg].Reg, scale) : Regs[ireg].Reg;
            expr = preg != null ? Add(Regs[preg].Reg, idx) : idx;
            // A negative displacement is applied through Sub with its magnitude, for example rax -
            // 0x10 instead of rax + (-0x10).
            if (haveDisp) expr = disp>=0 ? Add(expr, disp) : Sub(expr, -disp);
        }
        else if (preg != null)
        {
            expr = haveDisp ? (disp>=0 ? Add(Regs[preg].Reg, disp): Sub(Regs[preg].Reg,-disp)) : Regs[preg].Reg;
        }
        else expr = disp; // 纯立即数内存

        return GetItem(facRef, expr);
    }

    /// <summary>
    /// The memory form counts as register-based if any term, or any part before a '*', is a known
    /// register name.
    /// </summary>
    private static bool ContainsReg(string inner)
    {
        foreach (var (_, term) in SplitAddr(inner))
        {
            var t = term.Contains('*') ? term.Split('*')[0].Trim() : term;
            if (Regs.ContainsKey(t)) return true;
        }
        return false;
    }

    // 把 [base+idx*scale+disp] 拆成带前置符号的 term 列表
    private static List<(bool minus, string term)> SplitAddr(string inner)
    {
        var list = new List<(bool,string)>(); int i=0; bool minus=false; string cur="";
        void flush(){ if (cur.Trim().Length>0) list.Add((minus, cur.Trim())); cur=""; }
        while (i<inner.Length)
        {
            char c=inner[i];
            if (c=='+'){ flush(); minus=false; }
            else if (c=='-'){ flush(); minus=true; }
            else cur+=c;
            i++;
        }
        flush();
        return list;
    }

    // 偏移解析：结构体字段偏移名（_steps）→ 数值；否则按 hex 解析
    private long ResolveDisp(string term)
    {
        if (_steps.TryGetValue(term, out var sv)) return sv;
        return ParseNum(term, hexDefault:true);
    }

    /// <summary>
    /// A size with no registered factory falls back to the dword factory.
    /// </summary>
    private object FacFor(int explicitSize, int siblingWidth, bool sse, int fallback)
    {
        int size = explicitSize != 0 ? explicitSize : (sse ? 4 : (siblingWidth!=0 ? siblingWidth/8 : fallback));
        return Fac.TryGetValue(size, out var f) ? f : Fac[4];
    }

    // 反射调用内存操作数工厂的 get_Item(arg)：
    //  1) 参数类型与 arg 运行时类型匹配 → 直接选
    //  2) 否则 long 实参可落到 long / ulong 重载
    internal static object GetItem(object factory, object arg)
    {
        var methods = factory.GetType().GetMethods(BindingFlags.Public|BindingFlags.Instance)
                              .Where(x => x.Name=="get_Item" && x.GetParameters().Length==1);
        // 1) 精确
        foreach (var m in methods)
        {
            var p=m.GetParameters()[0].ParameterType;
            if (p.IsInstanceOfType(arg)) return m.Invoke(factory, new[]{arg});
        }
        // 2) long↔ulong 兼容
        foreach (var m in methods)
        {
            var p=m.GetParameters()[0].ParameterType;
            // A long argument can also reach an ulong overload by reinterpreting its bits.
            if (arg is long n && p==typeof(long))  return m.Invoke(factory, new object[]{n});
            if (arg is long u && p==typeof(ulong)) return m.Invoke(factory, new object[]{(ulong)u});
        }
        throw new Exception("get_Item 无匹配重载 for "+arg.GetType().Name);
    }

    // 运算符重载反射调用（在左右操作数类型上查找同名二元算子，long 右操作数可转 int / ulong）
    internal static object Op(string name, object? left, object? right)
    {
        foreach (var m in left!.GetType().GetMethods(BindingFlags.Public|BindingFlags.Static)
                     .Concat(right!.GetType().GetMethods(BindingFlags.Public|BindingFlags.Static))
                     .Where(x=>x.Name==name && x.GetParameters().Length==2))
        {
            var p=m.GetParameters();
            if (!p[0].ParameterType.IsInstanceOfType(left)) continue;
            var pt = p[1].ParameterType; object? r=null;
            if (pt.IsInstanceOfType(right)) r=right;
            else if (right is long n)
            {
                if (pt==typeof(long))  r=n;
                else if (pt==typeof(int))  r=(int)n;
                else if (pt==typeof(ulong)) r=(ulong)n;
            }
            if (r!=null) return m.Invoke(null, new[]{left,r})!;
        }
        throw new Exception($"运算符 {name} 无匹配: {left.GetType().Name} , {right?.GetType().Name}");
    }
    /// <summary>
    /// A boxed int is widened to long, so Op's long conversions apply to it.
    /// </summary>
    private static object Add(object? a, object? b)
    {
        return Op("op_Addition", a, b is int i ? (object)(long)i : b);
    }
    private static object Sub(object? a, long b) => Op("op_Subtraction", a, b);

    // Assembler 重载缓存（反射枚举开销大，按助记符缓存）
    private static MethodInfo[] AsmMethods(string name)
    {
        if (!_asmCache.TryGetValue(name, out var r))
        {
            // 按立即数参数类型排序：int 优先，其次 uint、long、ulong。
            r = typeof(Assembler).GetMethods(BindingFlags.Public|BindingFlags.Instance)
                  .Where(m=>m.Name.Equals(name,StringComparison.OrdinalIgnoreCase))
                  .OrderBy(ImmRank).ToArray();
            _asmCache[name]=r;
        }
        return r;
    }
    /// <summary>
    /// The first integral parameter decides the rank. Methods with none rank 0 alongside the int
    /// forms, so "mov rax, 5" tries 32-bit immediate overloads before 64-bit ones.
    /// </summary>
    private static int ImmRank(MethodInfo m)
    {
        foreach (var p in m.GetParameters())
        {
            var t = p.ParameterType;
            if (t==typeof(int))   return 0; // 32 位立即数，优先
            if (t==typeof(uint))  return 1;
            if (t==typeof(long))  return 2; // 64-bit imm
            if (t==typeof(ulong)) return 3;
        }
        return 0;
    }

    // 按解析出的操作数（寄存器 / 内存 / 立即数）匹配 Assembler 重载并调用
    private void EmitGeneric(string mnem, List<Operand> ops)
    {
        foreach (var cand in AsmMethods(mnem))
        {
            var p = cand.GetParameters();
            if (p.Length != ops.Count) continue;
            var args = new object[p.Length];
            bool ok = true;
            for (int i=0;i<p.Length && ok;i++)
            {
                var pt=p[i].ParameterType; var o=ops[i];
                switch (o.Kind)
                {
                    case OperandKind.Reg:
                        // Register parameter types differ by width, so a 32-bit register only
                        // matches AssemblerRegister32 parameters.
                        if (pt.IsInstanceOfType(o.Reg)) args[i]=o.Reg; else ok=false; break;
                    case OperandKind.Mem:
                        if (pt==typeof(AssemblerMemoryOperand)) args[i]=o.Mem; else ok=false; break;
                    case OperandKind.Imm:
                        if (TryConvInt(pt,o.Imm,out var v)) args[i]=v; else ok=false; break;
                }
            }
            if (!ok) continue;
            cand.Invoke(_a, args);
            return;
        }
        throw new Exception($"无 Assembler 重载: {mnem} ({ops.Count} ops: {string.Join(",", ops.Select(o=>o.Kind))})");
    }

    // 以原始参数（寄存器 / 内存 / ulong / Label）直接匹配 Assembler 重载并调用
    private void InvokeAsm(string mnem, object[] rawArgs)
    {
        foreach (var cand in AsmMethods(mnem))
        {
            var p = cand.GetParameters();
            if (p.Length != rawArgs.Length) continue;
            var args = new object[p.Length];
            bool ok = true;
            for (int i=0;i<p.Length && ok;i++)
            {
                var pt=p[i].ParameterType; var raw=rawArgs[i];
                if (pt.IsInstanceOfType(raw)) args[i]=raw;
                else if (raw is ulong u && pt==typeof(ulong)) args[i]=u;
                else if (raw is Label && pt==typeof(Label)) args[i]=raw;
                else ok=false;
            }
            if (!ok) continue;
            cand.Invoke(_a, args);
            return;
        }
        throw new Exception("无 Assembler 重载(直调): " + mnem);
    }

    /// <summary>
    /// A uint parameter also accepts the negative int range by reinterpretation, so -1 becomes
    /// 0xFFFFFFFF. Byte and ushort accept only non-negative values.
    /// </summary>
    private static bool TryConvInt(Type pt, long v, out object? val)
    {
        val=null;
        if (pt==typeof(int))    { if (v>=int.MinValue&&v<=int.MaxValue) { val=(int)v;return true;} return false; }
        if (pt==typeof(uint))   { if (v>=0&&v<=uint.MaxValue) { val=(uint)v;return true;} if (v<0&&v>=int.MinValue){val=(uint)(int)v;return true;} return false; }
        if (pt==typeof(long))   { val=v;return true; }
        if (pt==typeof(ulong))  { val=(ulong)v;return true; }
        if (pt==typeof(short))  { if (v>=short.MinValue&&v<=short.MaxValue){val=(short)v;return true;} return false; }
        if (pt==typeof(ushort)) { if (v>=0&&v<=ushort.MaxValue){val=(ushort)v;return true;} return false; }
        if (pt==typeof(byte))   { if (v>=0&&v<=255){val=(byte)v;return true;} return false; }
        if (pt==typeof(sbyte))  { if (v>=-128&&v<=127){val=(sbyte)v;return true;} return false; }
        return false;
    }

    // ===== 数值解析 =====
    public static long ParseNum(string tok, bool hexDefault)
    {
        tok = tok.Trim();
        // 前导符号单独处理；#N 为十进制，(float)/(double) 取位模式，0x 或 hexDefault 为十六进制。
        bool neg = false;
        if (tok.StartsWith("-")) { neg = true; tok = tok.Substring(1).Trim(); }
        else if (tok.StartsWith("+")) tok = tok.Substring(1).Trim();
        long r;
        if (tok.StartsWith("#"))            r = long.Parse(tok.Substring(1), CultureInfo.InvariantCulture);
        else if (tok.StartsWith("(float)")) r = BitConverter.ToUInt32(BitConverter.GetBytes(float.Parse(tok.Substring(7), CultureInfo.InvariantCulture)),0);
        else if (tok.StartsWith("(double)", StringComparison.OrdinalIgnoreCase))r = BitConverter.DoubleToInt64Bits(double.Parse(tok.Substring(8), CultureInfo.InvariantCulture));
        else if (tok.StartsWith("0x") || tok.StartsWith("0X")) r = long.Parse(tok.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        else r = hexDefault ? long.Parse(tok, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                            : long.Parse(tok, CultureInfo.InvariantCulture);
        return neg ? -r : r;
    }

    // ===== Tokenization =====
    private List<Line> Tokenize(string body)
    {
        var lines = new List<Line>();
        bool dataMode = false;
        foreach (var rawLine in body.Replace("\r","").Split('\n'))
        {
            var l = rawLine.Trim();
            if (l.Length==0) continue;
            // "[...]" 整行为元指令，丢弃
            if (l.StartsWith("[") && l.EndsWith("]")) continue;
            int ci = l.IndexOf("//");
            if (ci >= 0) l=l.Substring(0,ci).Trim();
            if (l.Length==0) continue;
            // 伪指令调用行（alloc(...)、label(...) 等）整行跳过
            int lp = l.IndexOf('(');
            if (lp > 0 && Directives.Contains(l.Substring(0, lp))) continue;

            // Only the "+" form carries an offset. For example, "newmem+40:" gives offset 0x40,
            // while "newmem:" keeps -1.
            if (l.StartsWith("newmem", StringComparison.OrdinalIgnoreCase) && l.EndsWith(":"))
            {
                // 段落：newmem: 或 newmem+偏移:（带偏移即进入数据区）
                bool hasOffset = l.Contains('+');
                if (hasOffset) dataMode=true;
                int off = -1;
                if (hasOffset)
                {
                    var os = l.Substring(l.IndexOf('+')+1).TrimEnd(':').Trim();
                    try { off = (int)ParseNum(os, hexDefault:true); } catch { off=-1; }
                }
                lines.Add(new Line{ kind=LineKind.Section, isData=hasOffset, sectOffset=off });
            }
            else if (l=="@@:")
            {
                lines.Add(new Line{ kind=LineKind.Anon, isData=dataMode });
            }
            else if (l.EndsWith(":") && !l.Contains(' '))
            {
                lines.Add(new Line{ kind=LineKind.Label, text=l.TrimEnd(':'), isData=dataMode });
            }
            else
            {
                // The mnemonic is lowercased, and the rest is split at commas outside brackets.
                var parts = l.Split(new[]{' '},2);
                string op = parts[0].ToLowerInvariant();
                if (op=="dd" || op=="dq" || op=="db" || op=="dw")
                {
                    // 紧挨数据行之前的标签是数据标签
                    if (lines.Count > 0 && lines[^1].kind == LineKind.Label) lines[^1].isData = true;
                    lines.Add(ParseData(op, parts.Length>1 ? parts[1] : ""));
                    dataMode = true;
                }
                else
                {
                    var ln = new Line{ kind=LineKind.Insn, op=op, isData=dataMode };
                    if (parts.Length>1)
                    {
                        foreach (var opd in SplitOperands(parts[1]))
                            ln.operands.Add(opd.Trim());
                    }
                    lines.Add(ln);
                }
            }
        }
        return lines;
    }

    /// <summary>
    /// Builds a Data line holding the array for its directive. For db, a step name emits its value
    /// as little-endian bytes over its width; for example, a value 0x1234 with width 2 gives 34 12.
    /// Numeric db tokens are truncated to their low byte, so "1FF" gives 0xFF.
    /// </summary>
    private Line ParseData(string op, string rest)
    {
        var ln = new Line{ kind=LineKind.Data, op=op, isData=true };
        rest = rest.Trim();
        if (op=="db")
        {
            var bytes = new List<byte>();
            foreach (var tok in rest.Split(new[]{' ',','}, StringSplitOptions.RemoveEmptyEntries))
            {
                if (_steps != null && _steps.TryGetValue(tok, out var stepVal))
                {
                    int w = _stepWidths!=null && _stepWidths.TryGetValue(tok, out var sw) ? sw : 1;
                    for (int i=0;i<w;i++) bytes.Add((byte)(stepVal >> (8*i)));
                    continue;
                }
                // extern 名与无法解析的字节以 0x90 填充
                if (_extern.TryGetValue(tok, out _)) { bytes.Add(0x90); continue; }
                try { bytes.Add((byte)ParseNum(tok, hexDefault:true)); }
                catch { bytes.Add(0x90); }
            }
            ln.bytes = bytes.ToArray();
            ln.dataWidth = 1;
        }
        else if (op=="dq")
        {
            var list = new List<ulong>();
            foreach (var tok in SplitDataTokens(rest))
                list.Add((ulong)ResolveValue(tok));
            // An empty dq, dw or dd list still emits one zero element.
            if (list.Count==0) list.Add(0);
            ln.qwords = list.ToArray();
            ln.dataWidth = 8;
        }
        else if (op=="dw")
        {
            var list = new List<ushort>();
            foreach (var tok in SplitDataTokens(rest))
                list.Add((ushort)ResolveValue(tok));
            if (list.Count==0) list.Add(0);
            ln.words = list.ToArray();
            ln.dataWidth = 2;
        }
        else
        {
            var list = new List<uint>();
            foreach (var tok in SplitDataTokens(rest))
                list.Add((uint)ResolveValue(tok));
            if (list.Count==0) list.Add(0);
            ln.dwords = list.ToArray();
            ln.dataWidth = 4;
        }
        return ln;
    }

    private static IEnumerable<string> SplitDataTokens(string rest) =>
        rest.Split(new[]{',',' ','\t'}, StringSplitOptions.RemoveEmptyEntries).Select(t=>t.Trim());

    // 数据值 token 解析：数字 / extern 名，或 extern±offset 算术形式
    private long ResolveValue(string tok)
    {
        tok = tok.Trim();
        var m = Regex.Match(tok, @"^([A-Za-z_][A-Za-z0-9_]*)\s*([+-]\s*(0x)?[0-9A-Fa-f]+)$");
        if (m.Success && _extern.TryGetValue(m.Groups[1].Value, out var abs))
        {
            long off = ParseNum(m.Groups[2].Value, true);
            return (long)abs + off;
        }
        if (_extern.TryGetValue(tok, out var abs2)) return (long)abs2;
        return ParseNum(tok, true);
    }

    // 把操作数串按顶层逗号切开（跳过 [] 内部）
    private static IEnumerable<string> SplitOperands(string s)
    {
        var list = new List<string>(); int depth=0; string cur="";
        foreach (var ch in s) { if (ch=='[')depth++; if (ch==']')depth--; if (ch==','&&depth==0){ list.Add(cur); cur=""; } else cur+=ch; }
        if (cur.Trim().Length>0) list.Add(cur);
        return list;
    }

    // ===== 内部状态 =====
    private readonly Dictionary<string,Label> _labels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Data width in bytes of labels directly followed by a data line.
    /// </summary>
    private readonly Dictionary<string,int>   _symWidth = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _intra = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Group leaders, the only names bound with Assembler.Label; other names reuse the leader's
    /// label.
    /// </summary>
    private readonly HashSet<string> _primary = new(StringComparer.OrdinalIgnoreCase);
    // 间接跳转槽（jmp qword ptr [槽]）：槽标签与 64 位绝对目标
    private readonly List<(Label slot, ulong target)> _retSlots = new();
    private int _retSeq;
    private readonly List<(int line, string name)> _placed = new();
    private readonly List<(int lineIdx, int sectionOffset)> _sectTargets = new();
    private List<Line> _lines = new();
    /// <summary>
    /// Maps a section offset to the label that [newmem+off] references resolve to in the current
    /// pass.
    /// </summary>
    private readonly Dictionary<int, Label> _newmemLabels = new();
    private Assembler? _a;
    private ulong _rip, _returnAddr;
    private Dictionary<string,ulong> _extern = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string,long>  _steps  = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string,int>   _stepWidths = new(StringComparer.OrdinalIgnoreCase);
    private string? _firstDataLabel;

    // 尾部 4 字节 scratch 槽的标签
    private Label _scratchZero;
    private bool  _scratchUsed;

    private enum LineKind { Section, Label, Anon, Data, Insn }
    private enum OperandKind { Reg, Mem, Imm }
    /// <summary>
    /// A parsed operand: exactly one of Reg, Mem or Imm is meaningful, selected by Kind.
    /// </summary>
    private readonly struct Operand
    {
        public readonly OperandKind Kind;
        public readonly object? Reg;
        public readonly object? Mem;
        public readonly long Imm;
        private Operand(OperandKind k, object? reg, object? mem, long imm){ Kind=k; Reg=reg; Mem=mem; Imm=imm; }
        public static Operand R(object? r){ return new Operand(OperandKind.Reg, r, null, 0L); }
        public static Operand M(object? m){ return new Operand(OperandKind.Mem, null, m, 0L); }
        public static Operand I(long v){ return new Operand(OperandKind.Imm, null, null, v); }
    }
    /// <summary>
    /// One tokenized source line. Only the fields matching kind and, for data, op are filled.
    /// </summary>
    private sealed class Line
    {
        public LineKind kind;
        public string text="", op="";
        public List<string> operands = new();
        public bool isData;
        public int  dataWidth;
        public uint[]   dwords;
        public ulong[]  qwords;
        public ushort[] words;
        public byte[]   bytes;
        public int sectOffset = -1;   // LineKind.Section：段落偏移（newmem+偏移）
    }

    /// <summary>
    /// Classifies each static field of AssemblerRegisters by its runtime type name. Registers are
    /// keyed by field name, such as rax or xmm0, for case-insensitive lookup. Memory factories are
    /// keyed by their byte size.
    /// </summary>
    static AaAsm()
    {
        // 反射扫描 AssemblerRegisters 注册寄存器（64/32/16/8/XMM）与内存操作数工厂
        foreach (var pi in typeof(AssemblerRegisters).GetFields(BindingFlags.Public|BindingFlags.Static))
        {
            var v = pi.GetValue(null);
            var tn = v.GetType().Name;
            switch (tn)
            {
                case "AssemblerRegister64": Regs[pi.Name]=(v,64,false); break;
                case "AssemblerRegister32": Regs[pi.Name]=(v,32,false); break;
                case "AssemblerRegister16": Regs[pi.Name]=(v,16,false); break;
                case "AssemblerRegister8":  Regs[pi.Name]=(v,8,false);  break;
                case "AssemblerRegisterXMM": Regs[pi.Name]=(v,128,true);  break;
                case "AssemblerMemoryOperandFactory":
                    switch(pi.Name)
                    {
                        case "__":          Fac[0]=v; break;
                        case "__byte_ptr":  Fac[1]=v; break;
                        case "__word_ptr":  Fac[2]=v; break;
                        case "__dword_ptr": Fac[4]=v; break;
                        case "__qword_ptr": Fac[8]=v; break;
                    }
                    break;
                default:
                    break; // 非寄存器的静态成员
            }
        }
    }
}
