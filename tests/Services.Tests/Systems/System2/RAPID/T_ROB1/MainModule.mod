MODULE MainModule
    PROC main()
        MoveAbsJ [[10,0,0,0,30,0],[0,9E9,9E9,9E9,9E9,9E9]]\NoEOffs, v1000, fine, tool0;
        MoveAbsJ [[20,10,-10,0,45,30],[0,9E9,9E9,9E9,9E9,9E9]]\NoEOffs, v1000, fine, tool0;
    ENDPROC
ENDMODULE
