/*
 * Assembles short scripts at the fixed Base and decodes the output with Iced's 64-bit NASM
 * formatter to pin instructions, label addresses, CodeLength and the 8-byte slots after the code;
 * far extern operands and jumps are held to exact sequences, and ParseNum to its number spellings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrariLor.Core;
using Iced.Intel;
using Xunit;

namespace DrariLor.Tests;

public class AaAsmTests
{
    /// <summary>
    /// Every expected address is Base plus an offset; Return is the address the script's jmp return
    /// goes to.
    /// </summary>
    private const ulong Base = 0x140000000;
    private const ulong Return = 0x140100000;

    private static List<string> Disassemble(byte[] bytes, ulong ip)
    {
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes), ip);
        var formatter = new NasmFormatter();
        var output = new StringOutput();
        var lines = new List<string>();
        // Decoding stops once IP passes the slice, so callers cut Bytes at the code end to keep
        // data and slots out.
        while (decoder.IP < ip + (ulong)bytes.Length)
        {
            formatter.Format(decoder.Decode(), output);
            lines.Add(output.ToStringAndReset());
        }
        return lines;
    }

    [Fact]
    public void Assemble_ScriptWithLabelsDataAndReturn_DecodesBack()
    {
        const string body = """
            [ENABLE]
            alloc(newmem,$1000)
            newmem:
              mov rax,[valueA]   // 读数据标签
              test rax,rax
              je @f
              add rax,1
            @@:
              mov [valueA],rax
            done:
              jmp return
            valueA:
              dq 5
            """;

        var r = new AaAsm().Assemble(body, Base, Return, new(), new());

        // Offsets: mov is 7 bytes, test 3, je 2 and add 6, so @@ is at 0x12; mov [valueA],rax ends
        // at 0x19 (done), and the 6-byte jmp ends at 0x1F, where valueA begins.
        Assert.Equal(Base + 0x1F, r.Symbols["valueA"]);
        Assert.Equal(Base + 0x19, r.Symbols["done"]);
        Assert.DoesNotContain(r.Symbols.Keys, k => k.StartsWith("@@"));
        Assert.Equal(0x1F, r.CodeLength);
        Assert.Equal(new[]
        {
            "mov rax,[rel 14000001Fh]",
            "test rax,rax",
            "je short 0000000140000012h",
            "add rax,1",
            "mov [rel 14000001Fh],rax",
            "jmp qword [rel 140000027h]",
        }, Disassemble(r.Bytes[..r.CodeLength], Base));
        Assert.Equal(5UL, BitConverter.ToUInt64(r.Bytes, 0x1F));
        Assert.Equal(Return, BitConverter.ToUInt64(r.Bytes, 0x27));
    }

    [Fact]
    public void Assemble_OffsetSection_IsPaddedToItsOffset()
    {
        var r = new AaAsm().Assemble("newmem:\n mov [flag],eax\n ret\nnewmem+40:\nflag:\n dd 1\n", Base, Return, new(), new());

        Assert.Equal(Base + 0x40, r.Symbols["flag"]);
        Assert.Equal(0x40, r.CodeLength);
        // The 6-byte mov plus ret end at 7, so bytes 7 through 0x3F are zero padding up to the
        // section offset, which is read here as hex 40.
        Assert.All(r.Bytes[7..0x40], b => Assert.Equal(0, b));
        Assert.Equal(1U, BitConverter.ToUInt32(r.Bytes, 0x40));
    }

    [Fact]
    public void Assemble_FarExternOperand_MovesThroughSpareRegister()
    {
        // 0x7FF712345678 lies far beyond a 32-bit rip-relative displacement from Base, so the
        // operand goes through r11, which is saved and restored around it.
        var externs = new Dictionary<string, ulong> { ["health"] = 0x7FF712345678 };

        var r = new AaAsm().Assemble("newmem:\n mov ecx,[health]\n ret\n", Base, Return, externs, new());

        Assert.Equal(new[] { "push r11", "mov r11,7FF712345678h", "mov ecx,[r11]", "pop r11", "ret" },
            Disassemble(r.Bytes, Base));

        // 间接 jmp：目标经尾部槽转移，寄存器在跳转前已恢复
        var jump = new AaAsm().Assemble("newmem:\n jmp qword ptr [health]\n", Base, Return, externs, new());
        // The code sizes 2+10+3+7+2+6 sum to 0x1E, so the target slot sits right after the code.
        Assert.Equal(new[] { "push r11", "mov r11,7FF712345678h", "mov r11,[r11]", "mov [rel 14000001Eh],r11", "pop r11", "jmp qword [rel 14000001Eh]" },
            Disassemble(jump.Bytes[..0x1E], Base));
    }

    [Fact]
    public void Assemble_JumpToExternName_GoesToItsAddress()
    {
        var externs = new Dictionary<string, ulong> { ["health"] = 0x7FF712345678 };

        var r = new AaAsm().Assemble("newmem:\n je health\n ret\n", Base, Return, externs, new());

        // A je to an extern becomes a jne over a 6-byte indirect jmp: jne at 0, jmp at 2, ret at
        // 8, with the target address stored at 0x10.
        Assert.Equal(new[] { "jne short 0000000140000008h", "jmp qword [rel 140000010h]", "ret" }, Disassemble(r.Bytes[..9], Base));
        Assert.Equal(0x7FF712345678UL, BitConverter.ToUInt64(r.Bytes, 0x10));
    }

    [Fact]
    public void Assemble_AdjacentLabelsShareAddress_AndAnonJumpsSkipNamedLabels()
    {
        const string body = """
            newmem:
              jmp @f
            skip:
              nop
            @@:
              mov eax,[hp]
            again:
              jmp @b
            value:
            hp:
              dd 5
            """;

        var r = new AaAsm().Assemble(body, Base, Return, new(), new());

        // jmp at 0, nop at 2, @@ at 3, a 6-byte mov to 9 (again), then a 2-byte jmp to 0xB; both
        // anonymous jumps land on 3, passing skip and again.
        Assert.Equal(Base + 0xB, r.Symbols["value"]);
        Assert.Equal(Base + 0xB, r.Symbols["hp"]);
        Assert.Equal(0xB, r.CodeLength);
        Assert.Equal(new[] { "jmp short 0000000140000003h", "nop", "mov eax,[rel 14000000Bh]", "jmp short 0000000140000003h" },
            Disassemble(r.Bytes[..0xB], Base));
    }

    [Fact]
    public void Assemble_DbStepAndExternNames()
    {
        var externs = new Dictionary<string, ulong> { ["health"] = 0x7FF712345678 };
        var steps = new Dictionary<string, long> { ["hpOffset"] = 0x1234 };

        var r = new AaAsm().Assemble("newmem:\n db 0F hpOffset health\n", Base, Return, externs, steps,
            new Dictionary<string, int> { ["hpOffset"] = 2 });

        // 0x0F stays one byte, hpOffset's 0x1234 is written little-endian in the 2 bytes given for
        // it in the last dictionary, and health yields 0x90.
        Assert.Equal(new byte[] { 0x0F, 0x34, 0x12, 0x90 }, r.Bytes);
    }

    [Theory]
    [InlineData("#100", false, 100L)]
    [InlineData("0x1F", false, 0x1FL)]
    [InlineData("1F", true, 0x1FL)]
    [InlineData("(float)1.5", true, 0x3FC00000L)]
    [InlineData("(double)1", true, 0x3FF0000000000000L)]
    [InlineData("-10", true, -0x10L)]
    [InlineData("+#7", true, 7L)]
    public void ParseNum_Forms(string token, bool hexDefault, long expected)
    {
        Assert.Equal(expected, AaAsm.ParseNum(token, hexDefault));
    }

    [Fact]
    public void Assemble_UnknownJumpTarget_Throws()
    {
        var ex = Assert.ThrowsAny<Exception>(() => new AaAsm().Assemble("newmem:\n jmp nowhere\n", Base, Return, new(), new()));
        Assert.Contains("nowhere", ex.Message);
    }
}
