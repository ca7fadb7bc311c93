*
* cfloat09.asm  float/double runtime for the 6809 C compiler
*
* Number format (CLib AsmCode09 GetFloatVaule), big-endian:
*   byte 0    exponent, bias 127 (0 only for the value zero)
*   byte 1    bit 7 sign, bits 6-0 top of the mantissa (leading 1 hidden)
*   float  4 bytes: 23 mantissa bits    double 8 bytes: 55 mantissa bits
*
* Internally a value is unpacked to 11 bytes (FX):
*   +0 sign ($00/$80)  +1,+2 exponent (16 bit, bias 127)
*   +3..+9 mantissa M0..M6 with the leading 1 in M0 bit 7  +10 guard byte
*   a mantissa with M0 = 0 is the value zero.
*
* Results are rounded to nearest (halves away from zero); overflow and x/0 give the
* largest value, underflow gives 0.
*
* The work frame of _FBIN/_FCV/_FINC (U = its base):
*   0..7 T (packed result)  8..18 FX A  19..29 FX B  30,31 parameters
*   _FBIN/_FCV: 32,33 caller's U  34,35 return address  36.. operands
*   _FINC:      32,33 Y  34,35 caller's U
* Every routine keeps U and DP.  The double result of a function lives at _WORK+0..7.
*

*-------------------------------------------------- arithmetic
* in: left then right on the stack (right on top); out: the result in place of left
_ADDF32 proc
 ldb #4
 leax _FADDX,pcr
 lbra _FBIN
 endp

_SUBF32 proc
 lda 3,s
 eora #$80
 sta 3,s
 ldb #4
 leax _FADDX,pcr
 lbra _FBIN
 endp

_MULF32 proc
 ldb #4
 leax _FMULX,pcr
 lbra _FBIN
 endp

_DIVF32 proc
 ldb #4
 leax _FDIVX,pcr
 lbra _FBIN
 endp

_ADDF64 proc
 ldb #8
 leax _FADDX,pcr
 lbra _FBIN
 endp

_SUBF64 proc
 lda 3,s
 eora #$80
 sta 3,s
 ldb #8
 leax _FADDX,pcr
 lbra _FBIN
 endp

_MULF64 proc
 ldb #8
 leax _FMULX,pcr
 lbra _FBIN
 endp

_DIVF64 proc
 ldb #8
 leax _FDIVX,pcr
 lbra _FBIN
 endp

*-------------------------------------------------- compare
* in: X = left, Y = right; out: D = 1/0, Z set when 0; A = mask (1 <, 2 =, 4 >), B = size
_BEQF32 proc
 ldd #$0204
 lbra _FCMP
 endp

_BNEF32 proc
 ldd #$0504
 lbra _FCMP
 endp

_BLTF32 proc
 ldd #$0104
 lbra _FCMP
 endp

_BLEF32 proc
 ldd #$0304
 lbra _FCMP
 endp

_BGTF32 proc
 ldd #$0404
 lbra _FCMP
 endp

_BGEF32 proc
 ldd #$0604
 lbra _FCMP
 endp

_BEQF64 proc
 ldd #$0208
 lbra _FCMP
 endp

_BNEF64 proc
 ldd #$0508
 lbra _FCMP
 endp

_BLTF64 proc
 ldd #$0108
 lbra _FCMP
 endp

_BLEF64 proc
 ldd #$0308
 lbra _FCMP
 endp

_BGTF64 proc
 ldd #$0408
 lbra _FCMP
 endp

_BGEF64 proc
 ldd #$0608
 lbra _FCMP
 endp

*-------------------------------------------------- negate, ++, --
* Y points at a float or double; zero stays zero
_NEGF proc
 tst ,y
 beq @r
 lda 1,y
 eora #$80
 sta 1,y
@r rts
 endp

* Y points at the variable; Y kept
_INCF32 proc
 ldd #$0004
 lbra _FINC
 endp

_DECF32 proc
 ldd #$8004
 lbra _FINC
 endp

_INCF64 proc
 ldd #$0008
 lbra _FINC
 endp

_DECF64 proc
 ldd #$8008
 lbra _FINC
 endp

*-------------------------------------------------- conversions
* the value on the stack is replaced by the converted one (A = kind, B = in size*16+out size)
_L2F32 proc
 ldd #$0144
 lbra _FCV
 endp

_UL2F32 proc
 ldd #$0244
 lbra _FCV
 endp

_L2F64 proc
 ldd #$0148
 lbra _FCV
 endp

_UL2F64 proc
 ldd #$0248
 lbra _FCV
 endp

_F322L proc
 ldd #$0344
 lbra _FCV
 endp

_F642L proc
 ldd #$0384
 lbra _FCV
 endp

_F32TO64 proc
 ldd #$0048
 lbra _FCV
 endp

_F64TO32 proc
 ldd #$0084
 lbra _FCV
 endp

*-------------------------------------------------- double result at _WORK+0..7
_PSHF64 proc
 puls x
 ldd _WORK+6,pcr
 pshs d
 ldd _WORK+4,pcr
 pshs d
 ldd _WORK+2,pcr
 pshs d
 ldd _WORK,pcr
 pshs d
 jmp ,x
 endp

_PULF64 proc
 puls x
 puls d
 std _WORK,pcr
 puls d
 std _WORK+2,pcr
 puls d
 std _WORK+4,pcr
 puls d
 std _WORK+6,pcr
 jmp ,x
 endp

*-------------------------------------------------- internal routines
* binary operation: B = size, X = operation (A = A op B on the frame)
_FBIN proc
 pshs u,d
 leas -30,s
 leau ,s
 stx ,u
 ldb 31,u
 leax 36,u
 leay 19,u
 lbsr _FUNPK
 abx
 leay 8,u
 lbsr _FUNPK
 jsr [,u]
 leax 8,u
 leay ,u
 ldb 31,u
 lbsr _FPACK
 tfr b,a
 adda #36
 lbra _FEND
 endp

* conversion: A = kind (0 float-float, 1 long-float, 2 unsigned long-float, 3 float-long)
_FCV proc
 pshs u,d
 leas -30,s
 leau ,s
 lsrb
 lsrb
 lsrb
 lsrb
 stb 19,u
 leax 36,u
 leay 8,u
 lda 30,u
 beq @f
 cmpa #3
 beq @f
 ldb #18
@c clr b,u
 decb
 cmpb #8
 bhs @c
 ldd ,x
 std 11,u
 ldd 2,x
 std 13,u
 ldd #158
 std 9,u
 lda 30,u
 lsra
 bcc @n
 tst 11,u
 bpl @n
 lda #$80
 sta 8,u
 ldd #0
 subd 13,u
 std 13,u
 ldd #0
 sbcb 12,u
 sbca 11,u
 std 11,u
@n leax 8,u
 lbsr _FNORM
 bra @o
@f ldb 19,u
 lbsr _FUNPK
@o lda 30,u
 cmpa #3
 beq @l
 leax 8,u
 leay ,u
 ldb 31,u
 andb #15
 lbsr _FPACK
 bra @e
* to long: keep the integer part of the top 32 mantissa bits (truncation toward 0)
@l ldd #158
 subd 9,u
 bpl @p
 clrb
 bra @s
@p tsta
 bne @b
 cmpb #32
 bls @s
@b ldb #32
@s tstb
 beq @d
@sl lsr 11,u
 ror 12,u
 ror 13,u
 ror 14,u
 decb
 bne @sl
@d ldd 11,u
 std ,u
 ldd 13,u
 std 2,u
 tst 8,u
 bpl @q
 ldd #0
 subd 2,u
 std 2,u
 ldd #0
 sbcb 1,u
 sbca ,u
 std ,u
@q ldb #4
@e pshs b
 lda 19,u
 adda #36
 suba ,s+
 lbra _FEND
 endp

* frame end: T (B bytes) goes to A,u, the return address below it; the frame is dropped
_FEND proc
 ldx 32,u
 pshs x
 ldx 34,u
 pshs x
 leay a,u
@c decb
 lda b,u
 sta b,y
 tstb
 bne @c
 puls x
 stx ,--y
 puls u
 leas ,y
 rts
 endp

* ++/--: A = sign of 1.0, B = size, Y = variable
_FINC proc
 pshs u,y,d
 leas -30,s
 leau ,s
 ldd #$7F00
 orb 30,u
 std ,u
 clra
 clrb
 std 2,u
 std 4,u
 std 6,u
 leax ,u
 leay 19,u
 ldb 31,u
 lbsr _FUNPK
 ldx 32,u
 leay 8,u
 lbsr _FUNPK
 lbsr _FADDX
 leax 8,u
 ldy 32,u
 ldb 31,u
 lbsr _FPACK
 leas 32,s
 puls y,u,pc
 endp

* compare X with Y: A = mask, B = size
_FCMP proc
 pshs d
 lda 1,x
 pshs a
 eora 1,y
 bmi @g
 ldb 2,s
@lp lda ,x+
 cmpa ,y+
 bne @df
 decb
 bne @lp
 ldb #2
 bra @o
@df rora
 eora ,s
 bra @h
@g lda ,s
@h ldb #1
 tsta
 bmi @o
 ldb #4
@o andb 1,s
 leas 3,s
 beq @z
 ldb #1
@z clra
 tstb
 rts
 endp

* unpack: X = packed value, Y = FX, B = size (X, Y, B kept)
_FUNPK proc
 pshs b,x,y
 lda #10
@c clr a,y
 deca
 bpl @c
 lda ,x
 beq @r
 sta 2,y
 lda 1,x
 anda #$80
 sta ,y
 lda 1,x
 ora #$80
 sta 3,y
 subb #2
 leax 2,x
 leay 4,y
@m lda ,x+
 sta ,y+
 decb
 bne @m
@r puls b,x,y,pc
 endp

* pack with rounding: X = FX, Y = packed value, B = size (X, Y, B kept)
_FPACK proc
 pshs b,x,y
 tst 3,x
 beq @z
 leax b,x
 lda 2,x
 adda #$80
 leax 2,x
 decb
@rc lda ,-x
 adca #0
 sta ,x
 decb
 bne @rc
 bcc @nc
 ror ,x
 ldd -2,x
 addd #1
 std -2,x
@nc ldx 1,s
 ldd 1,x
 ble @z
 tsta
 beq @ok
 ldd #$00FF
 std 1,x
 leay 3,x
 lda #$FF
 ldb #8
@f sta ,y+
 decb
 bne @f
@ok ldy 3,s
 ldb 2,x
 stb ,y+
 lda 3,x
 anda #$7F
 ora ,x
 sta ,y+
 leax 4,x
 ldb ,s
 subb #2
@w lda ,x+
 sta ,y+
 decb
 bne @w
 puls b,x,y,pc
@z ldy 3,s
 ldb ,s
@zl clr ,y+
 decb
 bne @zl
 puls b,x,y,pc
 endp

* normalize the FX at X
_FNORM proc
 pshs d
 lda 3,x
 ora 4,x
 ora 5,x
 ora 6,x
 ora 7,x
 ora 8,x
 ora 9,x
 ora 10,x
 beq @r
@by tst 3,x
 bne @bi
 ldd 4,x
 std 3,x
 ldd 6,x
 std 5,x
 ldd 8,x
 std 7,x
 lda 10,x
 clrb
 std 9,x
 ldd 1,x
 subd #8
 std 1,x
 bra @by
@bi tst 3,x
 bmi @r
 andcc #$FE
 lbsr _FSL8
 ldd 1,x
 subd #1
 std 1,x
 bra @bi
@r puls d,pc
 endp

* mantissa of the FX at X one bit left / right, carry in and out
_FSL8 proc
 rol 10,x
 rol 9,x
 rol 8,x
 rol 7,x
 rol 6,x
 rol 5,x
 rol 4,x
 rol 3,x
 rts
 endp

_FSR8 proc
 ror 3,x
 ror 4,x
 ror 5,x
 ror 6,x
 ror 7,x
 ror 8,x
 ror 9,x
 ror 10,x
 rts
 endp

* A = A + B (A at 8,u, B at 19,u)
_FADDX proc
 tst 22,u
 lbeq @r
 tst 11,u
 beq @sw
 ldd 9,u
 subd 20,u
 bge @al
@sw leax 8,u
 ldb #11
@s lda ,x
 pshs a
 lda 11,x
 sta ,x+
 puls a
 sta 10,x
 decb
 bne @s
 tst 22,u
 beq @r
 ldd 9,u
 subd 20,u
@al cmpd #72
 bge @r
 leax 19,u
* B shifted right by D bits; a lost 1 bit is kept in bit 0 of the guard byte (sticky)
@by cmpd #8
 blt @bi
 pshs d
 lda 10,x
 beq @k
 lda #1
@k pshs a
 ldd 8,x
 std 9,x
 ldd 6,x
 std 7,x
 ldd 4,x
 std 5,x
 ldb 3,x
 clra
 std 3,x
 puls a
 ora 10,x
 sta 10,x
 puls d
 subd #8
 bra @by
@bi tstb
 beq @eq
 andcc #$FE
 lbsr _FSR8
 bcc @j
 lda #1
 ora 10,x
 sta 10,x
@j decb
 bra @bi
@eq lda 8,u
 eora 19,u
 bmi @sb
 leax 19,u
 ldb #8
 andcc #$FE
@ad lda ,-x
 adca 11,x
 sta ,x
 decb
 bne @ad
 bcc @r
 leax 8,u
 lbsr _FSR8
 ldd 9,u
 addd #1
 std 9,u
@r rts
@sb leax 19,u
 ldb #8
 andcc #$FE
@sl lda ,-x
 sbca 11,x
 sta ,x
 decb
 bne @sl
 bcc @nm
 lda 8,u
 eora #$80
 sta 8,u
 leax 19,u
 ldb #8
 andcc #$FE
@ng lda #0
 sbca ,-x
 sta ,x
 decb
 bne @ng
@nm leax 8,u
 lbra _FNORM
 endp

* A = A * B (shift and add, 64 bits)
_FMULX proc
 tst 11,u
 beq @r
 tst 22,u
 bne @go
 clr 11,u
@r rts
@go lda 8,u
 eora 19,u
 sta 8,u
 ldd 9,u
 addd 20,u
 subd #126
 std 9,u
 leas -9,s
 ldd #$4000
 std ,s
 clra
 std 2,s
 std 4,s
 std 6,s
 sta 8,s
@lp leax 19,u
 andcc #$FE
 lbsr _FSR8
 bcc @ns
 leax 19,u
 leay 9,s
 ldb #8
 andcc #$FE
@ad lda ,-y
 adca ,-x
 sta ,y
 decb
 bne @ad
@ns leax -2,s
 lbsr _FSR8
 dec ,s
 bne @lp
 ldd 1,s
 std 11,u
 ldd 3,s
 std 13,u
 ldd 5,s
 std 15,u
 ldd 7,s
 std 17,u
 leas 9,s
 leax 8,u
 lbra _FNORM
 endp

* A = A / B (restoring division, 64 quotient bits)
_FDIVX proc
 tst 11,u
 beq @r
 tst 22,u
 bne @go
 ldd #$7FFF
 std 9,u
@r rts
@go lda 8,u
 eora 19,u
 sta 8,u
 ldd 9,u
 subd 20,u
 addd #127
 std 9,u
 leas -10,s
 ldd #$4000
 std ,s
 clra
 std 2,s
 std 4,s
 std 6,s
 std 8,s
@lp leax 19,u
 ldb #8
 andcc #$FE
@sb lda ,-x
 sbca 11,x
 sta ,x
 decb
 bne @sb
 lda 1,s
 sbca #0
 bcc @one
 leax 19,u
 ldb #8
 andcc #$FE
@ad lda ,-x
 adca 11,x
 sta ,x
 decb
 bne @ad
 andcc #$FE
 bra @sh
@one sta 1,s
 orcc #1
@sh leax -1,s
 lbsr _FSL8
 leax 8,u
 andcc #$FE
 lbsr _FSL8
 rol 1,s
 dec ,s
 bne @lp
 ldd 2,s
 std 11,u
 ldd 4,s
 std 13,u
 ldd 6,s
 std 15,u
 ldd 8,s
 std 17,u
 leas 10,s
 leax 8,u
 lbra _FNORM
 endp
